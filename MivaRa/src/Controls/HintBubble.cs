/*
 * A hint bubble that stays hidden until the view gets a platform renderer, then waits one idle
 * interval, fades in, stays for a set display time and fades out. Activity, also run on tap,
 * resets the idle wait and aborts the display wait, while Abort stops both waits. The _running
 * flag keeps only one cycle going at a time.
 */
using System;
using System.Threading.Tasks;
using MivaRa.Helpers;
using Xamarin.Forms;

namespace MivaRa.Controls
{
	public class HintBubble : ContentView
	{
		readonly TimeSpan _helpPopupInterval;
		readonly TimeSpan _helpPopupDisplayTime;

		ResettableDelay _delayBefore;
		ResettableDelay _delayShow;

		bool _active;
		bool _running;

		public HintBubble()
		{
			_helpPopupInterval = TimeSpan.FromSeconds(60);
			_helpPopupDisplayTime = TimeSpan.FromSeconds(20);

			_label = new Label {
				TextColor = Color.White
			};

			Content = new Frame {
				BackgroundColor = Color.DimGray,
				CornerRadius = 10,
				Padding = 20,
				Margin = 10,
				Content = _label
			};

			IsVisible = false;

			var recog = new TapGestureRecognizer();
			recog.Tapped += (sender, e) => Activity();
			GestureRecognizers.Add(recog);
		}

		public void Activity()
		{
			_delayBefore?.Reset();
			_delayShow?.Abort();
		}

		public void Abort()
		{
			_delayBefore?.Abort();
			_delayShow?.Abort();
		}

		protected override async void OnPropertyChanged(string propertyName)
		{
			base.OnPropertyChanged(propertyName);

			switch (propertyName) {
				case "Renderer":
					await Task.Yield();
					// Task.Yield lets the rest run after this notification returns; _active
					// changes only when it differs from IsPlatformEnabled.
					if (_active != IsPlatformEnabled)
					{
						// The assignment flips _active, and the branch then tests its new value.
						if (_active = !_active)
						{
							Run();
						}
						else
						{
							Abort();
						}
					}
					break;
			}
		}

		async void Run()
		{
			if (_running)
				return;
			_running = true;
			
			_delayBefore = new ResettableDelay(_helpPopupInterval);
			var elapsed = await _delayBefore;
			_delayBefore = null;

			// If the wait did not report elapsed, or the view was deactivated meanwhile, the
			// bubble is never shown.
			if (elapsed && _active) {

				_delayShow = new ResettableDelay(TimeSpan.FromSeconds(2));

				// Fade in
				Opacity = 0;
				IsVisible = true;
				await this.FadeTo(0.85);

				// Wait
				_delayShow.Reset(_helpPopupDisplayTime);
				await _delayShow;
				_delayShow = null;

				// Finish
				if (_active)
				{
					await this.FadeTo(0);
				}
				else
				{
					// Once deactivated, the fade-out is skipped and the bubble is hidden at once.
					Opacity = 0;
				}

				IsVisible = false;
			}
			
			_running = false;
		}

		/// <summary>
		/// The change callback copies each new value into _label.
		/// </summary>
		public static readonly BindableProperty TextProperty =
			BindableProperty.Create(nameof(Text), typeof(string), typeof(HintBubble), string.Empty, BindingMode.OneWay, null, (target, oldValue, newValue) => ((HintBubble)target)._label.Text = (string)newValue);

		public string Text
		{
			get => (string)GetValue(TextProperty);
			set
			{
				if (string.Equals(Text, value, StringComparison.Ordinal))
					return; // Do not change, don't want to setvalue to cause stack overflow

				SetValue(TextProperty, value);
				OnPropertyChanged(nameof(Text));
			}
		}

		readonly Label _label;

		void OnTapped(object sender, EventArgs e)
		{
			Activity();
		}
	}
}
