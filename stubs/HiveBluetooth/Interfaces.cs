// Stand-in for HiveBluetooth, the maker's Bluetooth LE library, which cannot be had here:
// the interfaces the app calls. SimulatedBle (beside this file) implements them.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace HiveBluetooth
{
    public enum BleAdapterState
    {
        Off,
        On
    }

    /// <summary>Advertisement data types (Bluetooth assigned numbers).</summary>
    public enum BleAdvertisementRecord
    {
        LocalName = 0x08,
        CompleteLocalName = 0x09,
        ManufacturerSpecificData = 0xFF
    }

    public interface IBle
    {
        /// <summary>The adapter, now and after each change of its state.</summary>
        IObservable<IBleAdapter> WhenAdapterChanges();
    }

    public interface IBleAdapter
    {
        BleAdapterState State { get; }

        IObservable<IBleAdvertisement> Scan();
    }

    public interface IBleAdvertisement
    {
        IBleDevice Device { get; }

        int Rssi { get; }

        /// <summary>The record's bytes, or null when the advert has none.</summary>
        byte[] this[BleAdvertisementRecord record] { get; }
    }

    public interface IBleDevice
    {
        Guid Uuid { get; }

        byte[] HardwareAddress { get; set; }

        /// <summary>The connection, or null when none was made within the time.</summary>
        Task<IBleConnection> ConnectAsync(int timeoutMilliseconds);

        void InvalidateServiceCache();
    }

    public interface IBleConnection
    {
        Task<int> RequestMaximumWriteAsync(int size);

        Task<IEnumerable<IBleService>> GetServicesAsync();

        Task DisconnectAsync();
    }

    public interface IBleService
    {
        Guid Uuid { get; }

        Task<IEnumerable<IBleCharacteristic>> GetCharacteristicsAsync();
    }

    public interface IBleCharacteristic
    {
        Guid Uuid { get; }

        Task<byte[]> ReadAsync();

        Task WriteAsync(byte[] data);

        Task WriteWithoutResponseAsync(byte[] data);

        IObservable<byte[]> Notifications();
    }
}
