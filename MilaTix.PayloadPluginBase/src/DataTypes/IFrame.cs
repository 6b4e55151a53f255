/*
 * Exposes one parsed frame: header values, many of them nullable, error flags and exceptions as
 * read-only collections, the ordered list of field records, and methods that return byte views of
 * the payload or rebuild the frame with or without encryption.
 */
using System;
using System.Collections.Generic;

namespace MilaTix.PayloadPluginBase.DataTypes
{
    public interface IFrame
    {
        /// <summary>
        /// Represents whether the telegram used an EN13757 formatted address.
        /// False when a manufacturer ID is used
        /// </summary>
        bool EN13757Address { get; }
        int Acc { get; }
        string Address { get; }
        IAutheticationFragmentationData AFL { get; }
        FrameType Control { get; }
        byte? ControlInformation { get; }
        string CurrentValue { get; }
        bool Decoded { get; }
        int? Device { get; }
        string DeviceDescription { get; }
        EncryptionMode? EncryptionMode { get; }
        /// <summary>
        /// ErrorFlags holds decoded condition flags while Errors holds exceptions; callers can read
        /// both but not change them through this interface.
        /// </summary>
        IReadOnlyCollection<ErrorFlag> ErrorFlags { get; }
        IReadOnlyCollection<Exception> Errors { get; }
        int? FormatSignature { get; }
        ContentType FrameContent { get; }
        bool IsDecryptable { get; }
        string Manufacturer { get; }
        bool UniqueAddress { get; }

        IRadioModule Radio { get; }
        int? Serial { get; }
        int? Status { get; }
        DateTime? Timestamp { get; }
        ITransportData TransportData { get; }
        int? Version { get; }

        /// <summary>
        /// A read-only list, so records keep their order and can be indexed; each item's
        /// IField.Index is still settable.
        /// </summary>
        IReadOnlyList<IField> Fields { get; }

        /// <summary>
        /// Takes the AES key as a byte array and returns the rebuilt frame as a new array, unlike
        /// the ReadOnlyMemory views below.
        /// </summary>
        byte[] BuildEncryptedFrame(byte[] aes_key);
        byte[] BuildUnencryptedFrame();
        ReadOnlyMemory<byte> GetDecryptedPayload();
        ReadOnlyMemory<byte> GetFormatFrame();
        ReadOnlyMemory<byte> GetFullFramePayload();
        ReadOnlyMemory<byte> GetUnEncryptedPayload();
    }
}
