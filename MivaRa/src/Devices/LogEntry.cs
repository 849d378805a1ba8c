/*
 * Turns raw device log records and plain messages into rows for a log view. DataLogEntry decodes a
 * binary record into a type, a time offset and a message, and draws it as a colored row of three
 * labels. TextLogEntry and ErrorLogEntry wrap a string or an exception and return no view, so they
 * appear as their ToString text. A caller decoding a series of records passes the same
 * referenceTime variable to each DataLogEntry, so the first record sets the zero point for all
 * later ones.
 */
using System;
using Xamarin.Forms;

namespace MivaRa.Devices
{
    /// <summary>
    /// One line of a device log, as LogView shows it.
    /// </summary>
    public interface ILogEntry
    {
        /// <summary>
        /// The row's view; null shows the entry in the default cell, as its ToString().
        /// </summary>
        View CreateView();
    }

    internal class DataLogEntry : ILogEntry
    {
        /// <summary>
        /// Text-type messages are decoded as ASCII, and the .NET ASCII decoder turns any byte above
        /// 0x7F into '?'.
        /// </summary>
        internal static readonly System.Text.Encoding s_encoding = System.Text.Encoding.ASCII;

        DiagnosticEntryType _type;
        string _message;
        int _time;

        /// <summary>
        /// Record layout: byte 0 is the entry type, bytes 1 to 4 are a little-endian device time,
        /// and the rest is the message. Data shorter than 5 bytes makes the indexing throw.
        /// </summary>
        public DataLogEntry(byte[] data, ref int? referenceTime)
        {
            this._type = (DiagnosticEntryType)data[0];
            // Any type whose value is above RxText has its message shown as hex. RxText and types
            // below it are decoded as text.
            this._message = this._type > DiagnosticEntryType.RxText
                ? data.ToHexString(5, data.Length - 5, true, false)
                : s_encoding.GetString(data, 5, data.Length - 5);

            // Builds the time little-endian; for example, bytes 01 00 01 00 give 0x00010001 =
            // 65537.
            var time = data[1] | (data[2] << 8) | (data[3] << 16) | (data[4] << 24);
            // When no reference is set yet, this record's time becomes the reference and is
            // written back through the ref parameter. The first record's offset is therefore 0,
            // and every later record counts from it.
            var reference = referenceTime ?? (referenceTime = time) ?? time;
            // Example: with reference 32768 and time 98304, the stored offset is 65536, which is
            // two seconds of device ticks.
            this._time = time - reference;
        }

        #region ILogEntry implementation

        public string TimeStamp
        {
            get
            {
                // NOTE: Device time ticks at 32768 Hz, TimeSpan ticks at 10 MHz.
                var t = new TimeSpan(this._time * TimeSpan.TicksPerSecond / 32768);
                // TicksPerSecond is a long, so the product is computed in long arithmetic.
                // Example: an offset of 49152 gives 49152 * 10,000,000 / 32768 = 15,000,000
                // TimeSpan ticks, printed as 00:00:01:500. Whole days do not appear, because only
                // hours through milliseconds are formatted.
                return string.Format("{0:D2}:{1:D2}:{2:D2}:{3:D3}", t.Hours, t.Minutes, t.Seconds, t.Milliseconds);
            }
        }

        public string TypeSign
        {
            get
            {
                switch (this._type)
                {
                    case DiagnosticEntryType.None:
                        return ":";

                    case DiagnosticEntryType.TxText:
                        return ">>";

                    case DiagnosticEntryType.RxText:
                        return "<<";

                    case DiagnosticEntryType.TxData:
                        return ">>|";

                    case DiagnosticEntryType.RxData:
                        return "<<|";

                    default:
                        // Unknown types show as '?' followed by the enum's ToString, which is the
                        // plain number when no member matches.
                        return "?" + this._type;
                }
            }
        }

        public string Message
        {
            get
            {
                return this._message;
            }
        }

        public Color BackColor
        {
            get
            {
                // Text entries get a lighter translucent black background than data entries. None
                // and unknown types keep the default.
                switch (this._type)
                {
                    case DiagnosticEntryType.TxText:
                    case DiagnosticEntryType.RxText:
                        return Color.FromRgba(0, 0, 0, 0.2);

                    case DiagnosticEntryType.TxData:
                    case DiagnosticEntryType.RxData:
                        return Color.FromRgba(0, 0, 0, 0.4);

                    default:
                        return Color.Default;
                }
            }
        }

        public Color TextColor
        {
            get
            {
                // Transmitted entries are brown and received ones green, for text and data alike.
                switch (this._type)
                {
                    case DiagnosticEntryType.TxText:
                    case DiagnosticEntryType.TxData:
                        return Color.Brown;

                    case DiagnosticEntryType.RxText:
                    case DiagnosticEntryType.RxData:
                        return Color.Green;

                    default:
                        return Color.Default;
                }
            }
        }

        public View CreateView()
        {
            // The message label takes whatever width is left after the timestamp and sign labels.
            return new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                BackgroundColor = this.BackColor,
                Children =
                {
                    new Label { Text = this.TimeStamp, TextColor = this.TextColor },
                    new Label { Text = this.TypeSign, TextColor = this.TextColor },
                    new Label { Text = this.Message, TextColor = this.TextColor, HorizontalOptions = LayoutOptions.FillAndExpand }
                }
            };
        }

        #endregion // ILogEntry implementation

        public override string ToString()
        {
            return $"{this.TimeStamp} {this.TypeSign} {this.Message}";
        }
    }

    internal class TextLogEntry : ILogEntry
    {
        string _message;

        public TextLogEntry(string message)
        {
            this._message = message;
        }

        #region ILogEntry implementation

        public string Message
        {
            get
            {
                return this._message;
            }
        }

        public View CreateView()
        {
            return null;
        }

        #endregion // ILogEntry implementation

        public override string ToString()
        {
            // The '===' prefix sets these plain messages apart from the timestamped data rows.
            return $"=== {this.Message}";
        }
    }

    internal class ErrorLogEntry : ILogEntry
    {
        Exception _error;

        public ErrorLogEntry(Exception error)
        {
            this._error = error;
        }

        #region ILogEntry implementation

        public Exception Error
        {
            get
            {
                return this._error;
            }
        }

        public string Message
        {
            get
            {
                // Message is only the exception's message. ToString, which the default cell shows,
                // gives the full exception text with its type and stack trace.
                return this._error.Message;
            }
        }

        public View CreateView()
        {
            return null;
        }

        #endregion // ILogEntry implementation

        public override string ToString()
        {
            return this._error.ToString();
        }
    }
}
