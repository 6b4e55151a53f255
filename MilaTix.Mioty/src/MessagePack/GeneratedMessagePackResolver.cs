/*
 * Supplies MessagePack formatters for seven message classes under MilaTix.Mioty.Structs and for
 * read-only lists of bytes and floats. Each message class is written as a map keyed by short
 * strings. GetFormatter<T> reads a per-type static cache, whose initializer asks a helper to look
 * the type up in a fixed table and build the matching formatter, or to yield null for an unlisted
 * type. Every formatter writes nil for a null object, and otherwise a map header with its fixed
 * entry count followed by pre-encoded keys and their values. Reading accepts keys in any order,
 * skips unknown keys and, in most formatters, the command entry, then builds the object. Each
 * deserializer steps the reader's depth after its nil check and steps it back before returning.
 */
#pragma warning disable SA1312 // Variable names should begin with lower-case letter
#pragma warning disable SA1403 // File may only contain a single namespace
#pragma warning disable SA1649 // File name should match first type name

namespace MessagePack
{
    using System;
    using System.Buffers;
    using System.Collections.Generic;
    using MessagePack;
    using MessagePack.Formatters;
    using MessagePack.Internal;

    /// <summary>
    /// A MessagePack resolver that uses pre-generated serialization code.
    /// </summary>
    /// <remarks>
    /// This type is expected to be referenced from the generated CustomResolver class.
    /// </remarks>
    internal class GeneratedMessagePackResolver : IFormatterResolver
    {
        /// <summary>
        /// The singleton instance of this type.
        /// </summary>
        public static readonly IFormatterResolver Instance = new GeneratedMessagePackResolver();

        /// <summary>
        /// The constructor is private, so Instance is the only object of this class; it holds no
        /// instance state, because every formatter it hands out lives in a static cache.
        /// </summary>
        private GeneratedMessagePackResolver()
        {
        }

        /// <inheritdoc/>
        public IMessagePackFormatter<T>? GetFormatter<T>()
        {
            // The first call for a given T runs FormatterCache<T>'s static constructor, which
            // resolves the formatter once; later calls for that T only read the stored field. A
            // null result tells the caller that this resolver has no formatter for T. For example,
            // IReadOnlyList<int> is not in the lookup table, so it yields null.
            return FormatterCache<T>.Formatter;
        }

        /// <summary>
        /// There is one closed class per T, and the runtime runs its static constructor at most
        /// once per T before first use. This gives one cached formatter per type without any
        /// explicit locking.
        /// </summary>
        private static class FormatterCache<T>
        {
            /// <summary>
            /// Stays null when the helper knows no formatter for T. It then stays null for the life
            /// of the process, because the static constructor never runs again.
            /// </summary>
            internal static readonly IMessagePackFormatter<T>? Formatter;

            static FormatterCache()
            {
                // The helper returns object because it chooses the formatter by the runtime Type
                // rather than by the generic parameter.
                object? formatter = GeneratedMessagePackResolverGetFormatterHelper.GetFormatter(typeof(T));
                if (formatter is not null)
                {
                    // The cast holds because the table pairs each type with a formatter for that
                    // same type. A mismatched pair would throw here, and the runtime would then
                    // report a type initialization failure on every later use of FormatterCache<T>
                    // for that T.
                    Formatter = (IMessagePackFormatter<T>)formatter;
                }
            }
        }

        /// <summary>
        /// Maps a runtime Type to a formatter instance through a small integer index, so each
        /// lookup is one dictionary probe plus a switch.
        /// </summary>
        private static class GeneratedMessagePackResolverGetFormatterHelper
        {
            /// <summary>
            /// Keys are exact closed types, and Type equality ignores interfaces and base types. A
            /// lookup for List&lt;byte&gt; or IReadOnlyList&lt;int&gt; therefore finds nothing. The
            /// capacity of 9 matches the number of entries. Each number here needs an arm with the
            /// same number in GetFormatter's switch.
            /// </summary>
            private static readonly Dictionary<Type, int> closedTypeLookup = new Dictionary<Type, int>(9)
            {
                { typeof(global::System.Collections.Generic.IReadOnlyList<byte>), 0 },
                { typeof(global::System.Collections.Generic.IReadOnlyList<float>), 1 },
                { typeof(global::MilaTix.Mioty.Structs.Connect), 2 },
                { typeof(global::MilaTix.Mioty.Structs.ConnectResponse), 3 },
                { typeof(global::MilaTix.Mioty.Structs.Downlink), 4 },
                { typeof(global::MilaTix.Mioty.Structs.EmptyCommand), 5 },
                { typeof(global::MilaTix.Mioty.Structs.StatusResponse), 6 },
                { typeof(global::MilaTix.Mioty.Structs.Subpackets), 7 },
                { typeof(global::MilaTix.Mioty.Structs.Uplink), 8 },
            };

            /// <summary>
            /// Builds a new formatter on each call. FormatterCache&lt;T&gt; calls it only once per
            /// T, so in practice a single instance per type is kept.
            /// </summary>
            internal static object? GetFormatter(Type t)
            {
                // Types absent from the table skip the switch and reach the final null.
                if (closedTypeLookup.TryGetValue(t, out int key))
                {
                    // The two list arms reuse the library's InterfaceReadOnlyListFormatter for
                    // byte and float elements. The other arms name the sealed formatter classes
                    // nested below, reached through the chain of nested classes MilaTix, Mioty and
                    // Structs inside this resolver.
                    return key switch
                    {
                        0 => new InterfaceReadOnlyListFormatter<byte>(),
                        1 => new InterfaceReadOnlyListFormatter<float>(),
                        2 => new MilaTix.Mioty.Structs.ConnectFormatter(),
                        3 => new MilaTix.Mioty.Structs.ConnectResponseFormatter(),
                        4 => new MilaTix.Mioty.Structs.DownlinkFormatter(),
                        5 => new MilaTix.Mioty.Structs.EmptyCommandFormatter(),
                        6 => new MilaTix.Mioty.Structs.StatusResponseFormatter(),
                        7 => new MilaTix.Mioty.Structs.SubpacketsFormatter(),
                        8 => new MilaTix.Mioty.Structs.UplinkFormatter(),
                        _ => null,
                    };
                }

                // Null tells the cache, and through it the caller, that this resolver does not
                // handle the type.
                return null;
            }
        }

        /// <summary>
        /// Inside this resolver the name MilaTix binds to this nested class rather than to the
        /// namespace of the same name. For that reason every reference to the message types in this
        /// file is written with the global:: prefix.
        /// </summary>
        internal class MilaTix
        {
            internal class Mioty
            {
                /// <summary>
                /// Holds one sealed formatter per message class. None of them has instance fields,
                /// so the single instance cached per type carries no state from one call to the
                /// next.
                /// </summary>
                internal class Structs
                {
                    /// <summary>
                    /// Writes a Connect as a map of seven entries and reads one back. The command
                    /// entry is written but not stored on reading. Four optional properties are
                    /// assigned only when their keys appear.
                    /// </summary>
                    [global::System.Diagnostics.CodeAnalysis.SuppressMessage("", "SA1649", Justification = "Generated code.")]
                    [global::System.Diagnostics.CodeAnalysis.SuppressMessage("", "SA1402", Justification = "Generated code.")]
                    [global::System.Diagnostics.CodeAnalysis.SuppressMessage("", "SA1600", Justification = "Generated code.")]
                    internal sealed class ConnectFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::MilaTix.Mioty.Structs.Connect>
                    {
                        /// <summary>
                        /// Each GetSpan_ method returns one map key in wire form: the first array
                        /// element is the MessagePack string header, and the rest are the key's
                        /// bytes, hence lengths written as 1 plus the key length. Serialize emits
                        /// the whole array, while readers compare only Slice(1). Returning a
                        /// constant array initializer as ReadOnlySpan&lt;byte&gt; lets C# point at
                        /// static data instead of allocating per call.
                        /// </summary>
                        private static global::System.ReadOnlySpan<byte> GetSpan_Command() => new byte[1 + 7] { 167, 99, 111, 109, 109, 97, 110, 100 };

                        private static global::System.ReadOnlySpan<byte> GetSpan_OperationId() => new byte[1 + 4] { 164, 111, 112, 73, 100 };

                        private static global::System.ReadOnlySpan<byte> GetSpan_ProtocolVersion() => new byte[1 + 7] { 167, 118, 101, 114, 115, 105, 111, 110 };

                        private static global::System.ReadOnlySpan<byte> GetSpan_SoftwareVersion() => new byte[1 + 9] { 169, 115, 119, 86, 101, 114, 115, 105, 111, 110 };

                        /// <summary>
                        /// Three other keys of this class share this nine-byte length. On reading,
                        /// they are told apart by their packed first eight bytes and then their
                        /// ninth byte.
                        /// </summary>
                        private static global::System.ReadOnlySpan<byte> GetSpan_SessionUuid() => new byte[1 + 9] { 169, 115, 110, 80, 104, 121, 85, 117, 105, 100 };

                        private static global::System.ReadOnlySpan<byte> GetSpan_SessionPhyOperationId() => new byte[1 + 9] { 169, 115, 110, 80, 104, 121, 79, 112, 73, 100 };

                        private static global::System.ReadOnlySpan<byte> GetSpan_SessionMacOperationId() => new byte[1 + 9] { 169, 115, 110, 77, 97, 99, 79, 112, 73, 100 };

                        /// <summary>
                        /// Writes the entries in a fixed order. The matching reader does not rely
                        /// on that order, because it dispatches on each key as it arrives.
                        /// </summary>
                        public void Serialize(ref global::MessagePack.MessagePackWriter writer, global::MilaTix.Mioty.Structs.Connect value, global::MessagePack.MessagePackSerializerOptions options)
                        {
                            // A null object becomes a single nil token, which Deserialize turns
                            // back into null through TryReadNil.
                            if (value == null)
                            {
                                writer.WriteNil();
                                return;
                            }

                            // Nested values go through the resolver carried by the caller's
                            // options. Their encoding therefore follows that resolver chain, and
                            // GetFormatterWithVerify throws if the chain has no formatter for a
                            // type.
                            global::MessagePack.IFormatterResolver resolver = options.Resolver;

                            // The count must equal the number of key/value pairs written below,
                            // seven here. Adding a property means raising it and writing both a
                            // key and a value. Otherwise a reader would take the next bytes as the
                            // wrong token.
                            writer.WriteMapHeader(7);
                            // WriteRaw copies the bytes unchanged, header included, so each span
                            // must already be a complete MessagePack string.
                            writer.WriteRaw(GetSpan_Command());
                            resolver.GetFormatterWithVerify<string>()!.Serialize(ref writer, value.Command, options);
                            writer.WriteRaw(GetSpan_OperationId());
                            // A plain long is written directly with the writer's compact integer
                            // form, without going through a formatter.
                            writer.Write(value.OperationId);
                            writer.WriteRaw(GetSpan_ProtocolVersion());
                            resolver.GetFormatterWithVerify<string>()!.Serialize(ref writer, value.ProtocolVersion, options);
                            writer.WriteRaw(GetSpan_SoftwareVersion());
                            resolver.GetFormatterWithVerify<string>()!.Serialize(ref writer, value.SoftwareVersion, options);
                            writer.WriteRaw(GetSpan_SessionUuid());
                            resolver.GetFormatterWithVerify<global::System.Collections.Generic.IReadOnlyList<byte>>()!.Serialize(ref writer, value.SessionUuid, options);
                            writer.WriteRaw(GetSpan_SessionPhyOperationId());
                            // Nullable longs go through a formatter so that null is written as nil
                            // instead of a number.
                            resolver.GetFormatterWithVerify<long?>()!.Serialize(ref writer, value.SessionPhyOperationId, options);
                            writer.WriteRaw(GetSpan_SessionMacOperationId());
                            resolver.GetFormatterWithVerify<long?>()!.Serialize(ref writer, value.SessionMacOperationId, options);
                        }

                        /// <summary>
                        /// Reads a map whose entries may come in any order, skipping unknown keys.
                        /// Values are held in locals, and the Connect is built only after the loop.
                        /// </summary>
                        public global::MilaTix.Mioty.Structs.Connect Deserialize(ref global::MessagePack.MessagePackReader reader, global::MessagePack.MessagePackSerializerOptions options)
                        {
                            // A nil token in place of the map yields null before the depth counter
                            // is touched.
                            if (reader.TryReadNil())
                            {
                                return null!;
                            }

                            // Raises the reader's nesting depth and checks it against the limit in
                            // the security options. The matching decrement sits just before the
                            // final return.
                            options.Security.DepthStep(ref reader);
                            IFormatterResolver resolver = options.Resolver;
                            // Reading the header consumes it. With a count of zero the loop never
                            // runs, and the result has OperationId 0 and a null ProtocolVersion.
                            int length = reader.ReadMapHeader();
                            // OperationId and ProtocolVersion have no flag and are always
                            // assigned, falling back to 0 and null when absent. Each other
                            // property has a bool flag paired with its value local.
                            long __OperationId__ = default(long);
                            string? __ProtocolVersion__ = default(string);
                            bool __SoftwareVersion__ = default(bool);
                            string? __SoftwareVersion__1 = default(string);
                            bool __SessionUuid__ = default(bool);
                            global::System.Collections.Generic.IReadOnlyList<byte>? __SessionUuid__1 = default(global::System.Collections.Generic.IReadOnlyList<byte>);
                            bool __SessionPhyOperationId__ = default(bool);
                            long? __SessionPhyOperationId__1 = default(long?);
                            bool __SessionMacOperationId__ = default(bool);
                            long? __SessionMacOperationId__1 = default(long?);

                            // Runs once per declared entry; each pass must consume exactly one key
                            // and one value, or the following keys would be misread.
                            for (int i = 0; i < length; i++)
                            {
                                // Reads the next key as raw UTF-8 bytes without building a string.
                                ReadOnlySpan<byte> stringKey = global::MessagePack.Internal.CodeGenHelpers.ReadStringSpan(ref reader);

                                // Dispatches first on key length, then on the key's packed bytes,
                                // so most keys are recognized with one or two integer comparisons.
                                switch (stringKey.Length)
                                {
                                    case 7:
                                        // GetKey packs up to eight leading key bytes into a ulong
                                        // and advances stringKey past them. A seven-byte key
                                        // therefore fits in one value and is matched whole.
                                        switch (global::MessagePack.Internal.AutomataKeyGen.GetKey(ref stringKey))
                                        {
                                            // The command entry is read past and not stored.
                                            // Command on the result is whatever a newly built
                                            // Connect already holds.
                                            case 28268862397837155UL:
                                                reader.Skip();
                                                continue;
                                            case 31084746137298294UL:
                                                __ProtocolVersion__ = resolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                                continue;
                                        }

                                        // A seven-byte key that matches neither case breaks out to
                                        // the Skip below, which discards its value.
                                        break;
                                    case 4:
                                        // A four-byte key fits within one packed value, so one
                                        // comparison accepts it.
                                        if (global::MessagePack.Internal.AutomataKeyGen.GetKey(ref stringKey) == 1682534511UL)
                                        {
                                            __OperationId__ = reader.ReadInt64();
                                            continue;
                                        }

                                        break;
                                    case 9:
                                        // For nine-byte keys, GetKey consumes the first eight
                                        // bytes and leaves one byte in stringKey. Three of the
                                        // four keys expect the same final byte, so the packed
                                        // prefix is what separates those three.
                                        switch (global::MessagePack.Internal.AutomataKeyGen.GetKey(ref stringKey))
                                        {
                                            case 5291816850413153907UL:
                                                // stringKey now holds only the ninth byte. A key
                                                // with the right eight-byte prefix but a different
                                                // last byte breaks out and is skipped.
                                                if (stringKey[0] == 100)
                                                {
                                                    __SessionMacOperationId__ = true;
                                                    // A nil value yields null here, and the flag still
                                                    // records the key as seen. The property is then set
                                                    // to null rather than left at its initial value.
                                                    __SessionMacOperationId__1 = resolver.GetFormatterWithVerify<long?>().Deserialize(ref reader, options);
                                                    continue;
                                                }

                                                break;
                                            case 5291816945020071539UL:
                                                if (stringKey[0] == 100)
                                                {
                                                    __SessionPhyOperationId__ = true;
                                                    __SessionPhyOperationId__1 = resolver.GetFormatterWithVerify<long?>().Deserialize(ref reader, options);
                                                    continue;
                                                }

                                                break;
                                            case 7599073926187085427UL:
                                                if (stringKey[0] == 100)
                                                {
                                                    __SessionUuid__ = true;
                                                    __SessionUuid__1 = resolver.GetFormatterWithVerify<global::System.Collections.Generic.IReadOnlyList<byte>>().Deserialize(ref reader, options);
                                                    continue;
                                                }

                                                break;
                                            case 8028074745928251251UL:
                                                if (stringKey[0] == 110)
                                                {
                                                    __SoftwareVersion__ = true;
                                                    __SoftwareVersion__1 = resolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                                    continue;
                                                }

                                                break;
                                        }

                                        break;
                                }

                                // Reached only by keys that no case accepted. Skip discards the
                                // whole value, nested maps or arrays included, so the next pass
                                // starts on a key.
                                reader.Skip();
                            }

                            // Construction waits until every entry has been read. The initializer
                            // sets the two unflagged properties, and the flagged ones follow.
                            var ____result = new global::MilaTix.Mioty.Structs.Connect()
                            {
                                OperationId = __OperationId__,
                                ProtocolVersion = __ProtocolVersion__!,
                            };
                            // The flag keeps an absent key from overwriting the property's initial
                            // value with a default. If a key appears twice, the later value is the
                            // one assigned.
                            if (__SoftwareVersion__)
                            {
                                ____result.SoftwareVersion = __SoftwareVersion__1;
                            }

                            if (__SessionUuid__)
                            {
                                ____result.SessionUuid = __SessionUuid__1;
                            }

                            if (__SessionPhyOperationId__)
                            {
                                ____result.SessionPhyOperationId = __SessionPhyOperationId__1;
                            }

                            if (__SessionMacOperationId__)
                            {
                                ____result.SessionMacOperationId = __SessionMacOperationId__1;
                            }

                            // Undoes the DepthStep above. Skipping it would make objects read
                            // later count one level too deep against the limit.
                            reader.Depth--;
                            return ____result;
                        }
                    }

                    /// <summary>
                    /// Writes a ConnectResponse as five entries. On reading it builds the object
                    /// first and assigns each property as its key arrives, so absent keys keep the
                    /// values the parameterless constructor leaves.
                    /// </summary>
                    [global::System.Diagnostics.CodeAnalysis.SuppressMessage("", "SA1649", Justification = "Generated code.")]
                    [global::System.Diagnostics.CodeAnalysis.SuppressMessage("", "SA1402", Justification = "Generated code.")]
                    [global::System.Diagnostics.CodeAnalysis.SuppressMessage("", "SA1600", Justification = "Generated code.")]
                    internal sealed class ConnectResponseFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::MilaTix.Mioty.Structs.ConnectResponse>
                    {
                        private static global::System.ReadOnlySpan<byte> GetSpan_Command() => new byte[1 + 7] { 167, 99, 111, 109, 109, 97, 110, 100 };

                        private static global::System.ReadOnlySpan<byte> GetSpan_OperationId() => new byte[1 + 4] { 164, 111, 112, 73, 100 };

                        private static global::System.ReadOnlySpan<byte> GetSpan_OperationAcknowledge() => new byte[1 + 5] { 165, 111, 112, 65, 99, 107 };

                        private static global::System.ReadOnlySpan<byte> GetSpan_ResumeSession() => new byte[1 + 8] { 168, 115, 110, 82, 101, 115, 117, 109, 101 };

                        /// <summary>
                        /// This is the only nine-byte key in the class, so the reader compares it
                        /// byte by byte against this span instead of using packed values.
                        /// </summary>
                        private static global::System.ReadOnlySpan<byte> GetSpan_SessionMACGuid() => new byte[1 + 9] { 169, 115, 110, 77, 97, 99, 85, 117, 105, 100 };

                        public void Serialize(ref global::MessagePack.MessagePackWriter writer, global::MilaTix.Mioty.Structs.ConnectResponse value, global::MessagePack.MessagePackSerializerOptions options)
                        {
                            if (value == null)
                            {
                                writer.WriteNil();
                                return;
                            }

                            global::MessagePack.IFormatterResolver resolver = options.Resolver;

                            // Five, matching the five key/value pairs written below.
                            writer.WriteMapHeader(5);
                            writer.WriteRaw(GetSpan_Command());
                            resolver.GetFormatterWithVerify<string>()!.Serialize(ref writer, value.Command, options);
                            writer.WriteRaw(GetSpan_OperationId());
                            writer.Write(value.OperationId);
                            writer.WriteRaw(GetSpan_OperationAcknowledge());
                            // Booleans are written directly as single true or false tokens.
                            writer.Write(value.OperationAcknowledge);
                            writer.WriteRaw(GetSpan_ResumeSession());
                            writer.Write(value.ResumeSession);
                            writer.WriteRaw(GetSpan_SessionMACGuid());
                            // The Guid goes through the resolver's Guid formatter, so its wire
                            // form depends on the resolver chain in the options.
                            resolver.GetFormatterWithVerify<global::System.Guid>()!.Serialize(ref writer, value.SessionMACGuid, options);
                        }

                        public global::MilaTix.Mioty.Structs.ConnectResponse Deserialize(ref global::MessagePack.MessagePackReader reader, global::MessagePack.MessagePackSerializerOptions options)
                        {
                            if (reader.TryReadNil())
                            {
                                return null!;
                            }

                            options.Security.DepthStep(ref reader);
                            IFormatterResolver resolver = options.Resolver;
                            int length = reader.ReadMapHeader();
                            // Built before the loop, unlike Connect, because every property here
                            // is assigned directly. A key that appears twice overwrites its
                            // earlier value.
                            var ____result = new global::MilaTix.Mioty.Structs.ConnectResponse();

                            for (int i = 0; i < length; i++)
                            {
                                ReadOnlySpan<byte> stringKey = global::MessagePack.Internal.CodeGenHelpers.ReadStringSpan(ref reader);

                                switch (stringKey.Length)
                                {
                                    case 7:
                                        // Every seven-byte key is skipped here, the command entry
                                        // included. GetKey runs only to advance stringKey, and its
                                        // result is discarded.
                                        _ = global::MessagePack.Internal.AutomataKeyGen.GetKey(ref stringKey);
                                        reader.Skip();
                                        continue;
                                    case 4:
                                        if (global::MessagePack.Internal.AutomataKeyGen.GetKey(ref stringKey) == 1682534511UL)
                                        {
                                            ____result.OperationId = reader.ReadInt64();
                                            continue;
                                        }

                                        break;
                                    case 5:
                                        // The five-byte key for OperationAcknowledge fits in one
                                        // packed value.
                                        if (global::MessagePack.Internal.AutomataKeyGen.GetKey(ref stringKey) == 461226733679UL)
                                        {
                                            ____result.OperationAcknowledge = reader.ReadBoolean();
                                            continue;
                                        }

                                        break;
                                    case 8:
                                        // The eight-byte key for ResumeSession fills exactly one
                                        // packed value.
                                        if (global::MessagePack.Internal.AutomataKeyGen.GetKey(ref stringKey) == 7308626908773772915UL)
                                        {
                                            ____result.ResumeSession = reader.ReadBoolean();
                                            continue;
                                        }

                                        break;
                                    case 9:
                                        // Slice(1) drops the header byte so the comparison runs
                                        // against the bare key. A nine-byte key differing in any
                                        // byte is skipped.
                                        if (global::System.MemoryExtensions.SequenceEqual(stringKey, GetSpan_SessionMACGuid().Slice(1)))
                                        {
                                            ____result.SessionMACGuid = resolver.GetFormatterWithVerify<global::System.Guid>().Deserialize(ref reader, options);
                                            continue;
                                        }

                                        break;
                                }

                                reader.Skip();
                            }

                            // Balances the DepthStep taken after the nil check.
                            reader.Depth--;
                            return ____result;
                        }
                    }

                    /// <summary>
                    /// Writes a Downlink as seventeen entries mixing integers, floats, bytes,
                    /// booleans and byte lists. On reading, only OperationId is assigned
                    /// unconditionally; each other property is set only if its key was seen.
                    /// </summary>
                    [global::System.Diagnostics.CodeAnalysis.SuppressMessage("", "SA1649", Justification = "Generated code.")]
                    [global::System.Diagnostics.CodeAnalysis.SuppressMessage("", "SA1402", Justification = "Generated code.")]
                    [global::System.Diagnostics.CodeAnalysis.SuppressMessage("", "SA1600", Justification = "Generated code.")]
                    internal sealed class DownlinkFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::MilaTix.Mioty.Structs.Downlink>
                    {
                        private static global::System.ReadOnlySpan<byte> GetSpan_Command() => new byte[1 + 7] { 167, 99, 111, 109, 109, 97, 110, 100 };

                        private static global::System.ReadOnlySpan<byte> GetSpan_OperationId() => new byte[1 + 4] { 164, 111, 112, 73, 100 };

                        private static global::System.ReadOnlySpan<byte> GetSpan_Payload() => new byte[1 + 7] { 167, 112, 97, 121, 108, 111, 97, 100 };

                        private static global::System.ReadOnlySpan<byte> GetSpan_TranscieverTime() => new byte[1 + 7] { 167, 116, 114, 120, 84, 105, 109, 101 };

                        private static global::System.ReadOnlySpan<byte> GetSpan_ReceptionTime() => new byte[1 + 7] { 167, 115, 121, 115, 84, 105, 109, 101 };

                        /// <summary>
                        /// A ten-byte key. On reading it is split into an eight-byte packed value
                        /// and a packed two-byte remainder.
                        /// </summary>
                        private static global::System.ReadOnlySpan<byte> GetSpan_FrequencyOffset() => new byte[1 + 10] { 170, 102, 114, 101, 113, 79, 102, 102, 115, 101, 116 };

                        private static global::System.ReadOnlySpan<byte> GetSpan_UplinkSNR() => new byte[1 + 5] { 165, 117, 108, 83, 110, 114 };

                        private static global::System.ReadOnlySpan<byte> GetSpan_UplinkRSSI() => new byte[1 + 6] { 166, 117, 108, 82, 115, 115, 105 };

                        private static global::System.ReadOnlySpan<byte> GetSpan_MACMode() => new byte[1 + 7] { 167, 109, 97, 99, 77, 111, 100, 101 };

                        /// <summary>
                        /// This twelve-byte key and the eleven-byte LongBlockDistance key are each
                        /// the only key of their length. The reader matches them with SequenceEqual
                        /// against these spans.
                        /// </summary>
                        private static global::System.ReadOnlySpan<byte> GetSpan_CarrierOffsetRange() => new byte[1 + 12] { 172, 99, 97, 114, 114, 79, 102, 102, 82, 97, 110, 103, 101 };

                        private static global::System.ReadOnlySpan<byte> GetSpan_CarrierSpacing() => new byte[1 + 9] { 169, 99, 97, 114, 114, 83, 112, 97, 99, 101 };

                        private static global::System.ReadOnlySpan<byte> GetSpan_Crcs() => new byte[1 + 5] { 165, 117, 108, 67, 114, 99 };

                        private static global::System.ReadOnlySpan<byte> GetSpan_SyncBurst() => new byte[1 + 9] { 169, 115, 121, 110, 99, 66, 117, 114, 115, 116 };

                        private static global::System.ReadOnlySpan<byte> GetSpan_DualChannel() => new byte[1 + 8] { 168, 100, 117, 97, 108, 67, 104, 97, 110 };

                        private static global::System.ReadOnlySpan<byte> GetSpan_CoreFrameRepetition() => new byte[1 + 10] { 170, 114, 101, 112, 101, 116, 105, 116, 105, 111, 110 };

                        private static global::System.ReadOnlySpan<byte> GetSpan_LongBlockDistance() => new byte[1 + 11] { 171, 108, 111, 110, 103, 66, 108, 107, 68, 105, 115, 116 };

                        private static global::System.ReadOnlySpan<byte> GetSpan_SyncSequence() => new byte[1 + 4] { 164, 115, 121, 110, 99 };

                        public void Serialize(ref global::MessagePack.MessagePackWriter writer, global::MilaTix.Mioty.Structs.Downlink value, global::MessagePack.MessagePackSerializerOptions options)
                        {
                            if (value == null)
                            {
                                writer.WriteNil();
                                return;
                            }

                            global::MessagePack.IFormatterResolver resolver = options.Resolver;

                            // Seventeen, matching the pairs written below; the count and the
                            // writes must change together.
                            writer.WriteMapHeader(17);
                            writer.WriteRaw(GetSpan_Command());
                            resolver.GetFormatterWithVerify<string>()!.Serialize(ref writer, value.Command, options);
                            writer.WriteRaw(GetSpan_OperationId());
                            writer.Write(value.OperationId);
                            writer.WriteRaw(GetSpan_Payload());
                            // Byte lists go through the resolver's IReadOnlyList<byte> formatter,
                            // which this resolver supplies as
                            // InterfaceReadOnlyListFormatter<byte>. A null list is written as nil.
                            resolver.GetFormatterWithVerify<global::System.Collections.Generic.IReadOnlyList<byte>>()!.Serialize(ref writer, value.Payload, options);
                            writer.WriteRaw(GetSpan_TranscieverTime());
                            // The reader takes both time values back with ReadUInt64 into ulong
                            // locals.
                            writer.Write(value.TranscieverTime);
                            writer.WriteRaw(GetSpan_ReceptionTime());
                            writer.Write(value.ReceptionTime);
                            writer.WriteRaw(GetSpan_FrequencyOffset());
                            // FrequencyOffset, UplinkSNR and UplinkRSSI are read back with
                            // ReadSingle into float locals.
                            writer.Write(value.FrequencyOffset);
                            writer.WriteRaw(GetSpan_UplinkSNR());
                            writer.Write(value.UplinkSNR);
                            writer.WriteRaw(GetSpan_UplinkRSSI());
                            writer.Write(value.UplinkRSSI);
                            writer.WriteRaw(GetSpan_MACMode());
                            // MACMode, CarrierOffsetRange and CarrierSpacing are read back with
                            // ReadByte. An incoming integer outside 0 to 255 makes that read
                            // throw.
                            writer.Write(value.MACMode);
                            writer.WriteRaw(GetSpan_CarrierOffsetRange());
                            writer.Write(value.CarrierOffsetRange);
                            writer.WriteRaw(GetSpan_CarrierSpacing());
                            writer.Write(value.CarrierSpacing);
                            writer.WriteRaw(GetSpan_Crcs());
                            resolver.GetFormatterWithVerify<global::System.Collections.Generic.IReadOnlyList<byte>>()!.Serialize(ref writer, value.Crcs, options);
                            writer.WriteRaw(GetSpan_SyncBurst());
                            // The four flags from SyncBurst to LongBlockDistance are read back
                            // with ReadBoolean.
                            writer.Write(value.SyncBurst);
                            writer.WriteRaw(GetSpan_DualChannel());
                            writer.Write(value.DualChannel);
                            writer.WriteRaw(GetSpan_CoreFrameRepetition());
                            writer.Write(value.CoreFrameRepetition);
                            writer.WriteRaw(GetSpan_LongBlockDistance());
                            writer.Write(value.LongBlockDistance);
                            writer.WriteRaw(GetSpan_SyncSequence());
                            resolver.GetFormatterWithVerify<global::System.Collections.Generic.IReadOnlyList<byte>>()!.Serialize(ref writer, value.SyncSequence, options);
                        }

                        public global::MilaTix.Mioty.Structs.Downlink Deserialize(ref global::MessagePack.MessagePackReader reader, global::MessagePack.MessagePackSerializerOptions options)
                        {
                            if (reader.TryReadNil())
                            {
                                return null!;
                            }

                            options.Security.DepthStep(ref reader);
                            IFormatterResolver resolver = options.Resolver;
                            int length = reader.ReadMapHeader();
                            // Only OperationId lacks a flag. Every other property keeps its
                            // initial value unless its key is read.
                            long __OperationId__ = default(long);
                            bool __Payload__ = default(bool);
                            global::System.Collections.Generic.IReadOnlyList<byte>? __Payload__1 = default(global::System.Collections.Generic.IReadOnlyList<byte>);
                            bool __TranscieverTime__ = default(bool);
                            ulong __TranscieverTime__1 = default(ulong);
                            bool __ReceptionTime__ = default(bool);
                            ulong __ReceptionTime__1 = default(ulong);
                            bool __FrequencyOffset__ = default(bool);
                            float __FrequencyOffset__1 = default(float);
                            bool __UplinkSnr__ = default(bool);
                            float __UplinkSnr__1 = default(float);
                            bool __UplinkRssi__ = default(bool);
                            float __UplinkRssi__1 = default(float);
                            bool __MACMode__ = default(bool);
                            byte __MACMode__1 = default(byte);
                            bool __CarrierOffsetRange__ = default(bool);
                            byte __CarrierOffsetRange__1 = default(byte);
                            bool __CarrierSpacing__ = default(bool);
                            byte __CarrierSpacing__1 = default(byte);
                            bool __Crcs__ = default(bool);
                            global::System.Collections.Generic.IReadOnlyList<byte>? __Crcs__1 = default(global::System.Collections.Generic.IReadOnlyList<byte>);
                            bool __SyncBurst__ = default(bool);
                            bool __SyncBurst__1 = default(bool);
                            bool __DualChannel__ = default(bool);
                            bool __DualChannel__1 = default(bool);
                            bool __CoreFrameRepetition__ = default(bool);
                            bool __CoreFrameRepetition__1 = default(bool);
                            bool __LongBlockDistance__ = default(bool);
                            bool __LongBlockDistance__1 = default(bool);
                            bool __SyncSequence__ = default(bool);
                            global::System.Collections.Generic.IReadOnlyList<byte>? __SyncSequence__1 = default(global::System.Collections.Generic.IReadOnlyList<byte>);

                            for (int i = 0; i < length; i++)
                            {
                                ReadOnlySpan<byte> stringKey = global::MessagePack.Internal.CodeGenHelpers.ReadStringSpan(ref reader);

                                switch (stringKey.Length)
                                {
                                    case 7:
                                        // Five seven-byte keys, including the skipped command
                                        // entry, are told apart by one packed value each.
                                        switch (global::MessagePack.Internal.AutomataKeyGen.GetKey(ref stringKey))
                                        {
                                            case 28268862397837155UL:
                                                reader.Skip();
                                                continue;
                                            case 28254628860223856UL:
                                                __Payload__ = true;
                                                // A nil payload sets the flag and stores null, so
                                                // the result's Payload becomes null rather than
                                                // keeping its initial value.
                                                __Payload__1 = resolver.GetFormatterWithVerify<global::System.Collections.Generic.IReadOnlyList<byte>>().Deserialize(ref reader, options);
                                                continue;
                                            case 28549271803623795UL:
                                                __ReceptionTime__ = true;
                                                __ReceptionTime__1 = reader.ReadUInt64();
                                                continue;
                                            case 28549271803949684UL:
                                                __TranscieverTime__ = true;
                                                __TranscieverTime__1 = reader.ReadUInt64();
                                                continue;
                                            case 28539401850282349UL:
                                                __MACMode__ = true;
                                                __MACMode__1 = reader.ReadByte();
                                                continue;
                                        }

                                        break;
                                    case 4:
                                        // Two four-byte keys, each held in a single packed value.
                                        switch (global::MessagePack.Internal.AutomataKeyGen.GetKey(ref stringKey))
                                        {
                                            case 1668184435UL:
                                                __SyncSequence__ = true;
                                                __SyncSequence__1 = resolver.GetFormatterWithVerify<global::System.Collections.Generic.IReadOnlyList<byte>>().Deserialize(ref reader, options);
                                                continue;
                                            case 1682534511UL:
                                                __OperationId__ = reader.ReadInt64();
                                                continue;
                                        }

                                        break;
                                    case 10:
                                        // Ten-byte keys need two GetKey calls: the first packs
                                        // bytes one to eight, and the second packs the last two. A
                                        // key is accepted only when both values match.
                                        switch (global::MessagePack.Internal.AutomataKeyGen.GetKey(ref stringKey))
                                        {
                                            case 8315446253377122918UL:
                                                // stringKey now holds only the last two bytes. A
                                                // mismatch here breaks out to Skip even though the
                                                // prefix matched.
                                                if (global::MessagePack.Internal.AutomataKeyGen.GetKey(ref stringKey) == 29797UL)
                                                {
                                                    __FrequencyOffset__ = true;
                                                    __FrequencyOffset__1 = reader.ReadSingle();
                                                    continue;
                                                }

                                                break;
                                            case 7598814419919857010UL:
                                                if (global::MessagePack.Internal.AutomataKeyGen.GetKey(ref stringKey) == 28271UL)
                                                {
                                                    __CoreFrameRepetition__ = true;
                                                    __CoreFrameRepetition__1 = reader.ReadBoolean();
                                                    continue;
                                                }

                                                break;
                                        }

                                        break;
                                    case 5:
                                        // Two five-byte keys, each fitting in one packed value.
                                        switch (global::MessagePack.Internal.AutomataKeyGen.GetKey(ref stringKey))
                                        {
                                            case 491477232757UL:
                                                __UplinkSnr__ = true;
                                                __UplinkSnr__1 = reader.ReadSingle();
                                                continue;
                                            case 427118783605UL:
                                                __Crcs__ = true;
                                                __Crcs__1 = resolver.GetFormatterWithVerify<global::System.Collections.Generic.IReadOnlyList<byte>>().Deserialize(ref reader, options);
                                                continue;
                                        }

                                        break;
                                    case 6:
                                        // The six-byte key for UplinkRSSI fits in one packed
                                        // value.
                                        if (global::MessagePack.Internal.AutomataKeyGen.GetKey(ref stringKey) == 115944576937077UL)
                                        {
                                            __UplinkRssi__ = true;
                                            __UplinkRssi__1 = reader.ReadSingle();
                                            continue;
                                        }

                                        break;
                                    case 12:
                                        // The only twelve-byte key, compared in full after
                                        // dropping the header byte.
                                        if (global::System.MemoryExtensions.SequenceEqual(stringKey, GetSpan_CarrierOffsetRange().Slice(1)))
                                        {
                                            __CarrierOffsetRange__ = true;
                                            __CarrierOffsetRange__1 = reader.ReadByte();
                                            continue;
                                        }

                                        break;
                                    case 9:
                                        switch (global::MessagePack.Internal.AutomataKeyGen.GetKey(ref stringKey))
                                        {
                                            case 7161128386200494435UL:
                                                // After the eight-byte prefix, the ninth byte
                                                // separates the two nine-byte keys. It also rejects
                                                // any other key that happens to share a prefix.
                                                if (stringKey[0] == 101)
                                                {
                                                    __CarrierSpacing__ = true;
                                                    __CarrierSpacing__1 = reader.ReadByte();
                                                    continue;
                                                }

                                                break;
                                            case 8318840389703203187UL:
                                                if (stringKey[0] == 116)
                                                {
                                                    __SyncBurst__ = true;
                                                    __SyncBurst__1 = reader.ReadBoolean();
                                                    continue;
                                                }

                                                break;
                                        }

                                        break;
                                    case 8:
                                        // The eight-byte key for DualChannel fills exactly one
                                        // packed value.
                                        if (global::MessagePack.Internal.AutomataKeyGen.GetKey(ref stringKey) == 7953753055703430500UL)
                                        {
                                            __DualChannel__ = true;
                                            __DualChannel__1 = reader.ReadBoolean();
                                            continue;
                                        }

                                        break;
                                    case 11:
                                        // The only eleven-byte key, compared in full because it is
                                        // longer than one packed value.
                                        if (global::System.MemoryExtensions.SequenceEqual(stringKey, GetSpan_LongBlockDistance().Slice(1)))
                                        {
                                            __LongBlockDistance__ = true;
                                            __LongBlockDistance__1 = reader.ReadBoolean();
                                            continue;
                                        }

                                        break;
                                }

                                // Unknown keys and near-misses from the inner checks all end here,
                                // and their values are discarded.
                                reader.Skip();
                            }

                            // Only OperationId is set unconditionally, so an empty map yields
                            // OperationId 0 with every other property at its initial value.
                            var ____result = new global::MilaTix.Mioty.Structs.Downlink()
                            {
                                OperationId = __OperationId__,
                            };
                            // Each flagged block assigns its property only if the key was seen.
                            // For the list properties, a nil value still counts as seen and
                            // assigns null.
                            if (__Payload__)
                            {
                                ____result.Payload = __Payload__1;
                            }

                            if (__TranscieverTime__)
                            {
                                ____result.TranscieverTime = __TranscieverTime__1;
                            }

                            if (__ReceptionTime__)
                            {
                                ____result.ReceptionTime = __ReceptionTime__1;
                            }

                            if (__FrequencyOffset__)
                            {
                                ____result.FrequencyOffset = __FrequencyOffset__1;
                            }

                            if (__UplinkSnr__)
                            {
                                ____result.UplinkSNR = __UplinkSnr__1;
                            }

                            if (__UplinkRssi__)
                            {
                                ____result.UplinkRSSI = __UplinkRssi__1;
                            }

                            if (__MACMode__)
                            {
                                ____result.MACMode = __MACMode__1;
                            }

                            if (__CarrierOffsetRange__)
                            {
                                ____result.CarrierOffsetRange = __CarrierOffsetRange__1;
                            }

                            if (__CarrierSpacing__)
                            {
                                ____result.CarrierSpacing = __CarrierSpacing__1;
                            }

                            if (__Crcs__)
                            {
                                ____result.Crcs = __Crcs__1;
                            }

                            if (__SyncBurst__)
                            {
                                ____result.SyncBurst = __SyncBurst__1;
                            }

                            if (__DualChannel__)
                            {
                                ____result.DualChannel = __DualChannel__1;
                            }

                            if (__CoreFrameRepetition__)
                            {
                                ____result.CoreFrameRepetition = __CoreFrameRepetition__1;
                            }

                            if (__LongBlockDistance__)
                            {
                                ____result.LongBlockDistance = __LongBlockDistance__1;
                            }

                            if (__SyncSequence__)
                            {
                                ____result.SyncSequence = __SyncSequence__1;
                            }

                            // Balances the DepthStep taken after the nil check.
                            reader.Depth--;
                            return ____result;
                        }
                    }

                    /// <summary>
                    /// Writes and reads only the two shared entries. Unlike the other message
                    /// formatters here, it keeps the command string on reading and passes it to the
                    /// constructor.
                    /// </summary>
                    [global::System.Diagnostics.CodeAnalysis.SuppressMessage("", "SA1649", Justification = "Generated code.")]
                    [global::System.Diagnostics.CodeAnalysis.SuppressMessage("", "SA1402", Justification = "Generated code.")]
                    [global::System.Diagnostics.CodeAnalysis.SuppressMessage("", "SA1600", Justification = "Generated code.")]
                    internal sealed class EmptyCommandFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::MilaTix.Mioty.Structs.EmptyCommand>
                    {
                        private static global::System.ReadOnlySpan<byte> GetSpan_Command() => new byte[1 + 7] { 167, 99, 111, 109, 109, 97, 110, 100 };

                        private static global::System.ReadOnlySpan<byte> GetSpan_OperationId() => new byte[1 + 4] { 164, 111, 112, 73, 100 };

                        public void Serialize(ref global::MessagePack.MessagePackWriter writer, global::MilaTix.Mioty.Structs.EmptyCommand value, global::MessagePack.MessagePackSerializerOptions options)
                        {
                            if (value == null)
                            {
                                writer.WriteNil();
                                return;
                            }

                            global::MessagePack.IFormatterResolver resolver = options.Resolver;

                            // Two, matching the two key/value pairs written below.
                            writer.WriteMapHeader(2);
                            writer.WriteRaw(GetSpan_Command());
                            resolver.GetFormatterWithVerify<string>()!.Serialize(ref writer, value.Command, options);
                            writer.WriteRaw(GetSpan_OperationId());
                            writer.Write(value.OperationId);
                        }

                        public global::MilaTix.Mioty.Structs.EmptyCommand Deserialize(ref global::MessagePack.MessagePackReader reader, global::MessagePack.MessagePackSerializerOptions options)
                        {
                            if (reader.TryReadNil())
                            {
                                return null!;
                            }

                            options.Security.DepthStep(ref reader);
                            IFormatterResolver resolver = options.Resolver;
                            int length = reader.ReadMapHeader();
                            // Holds the command read from the stream. When the key is absent it
                            // stays null and is passed to the constructor as null.
                            string? __Command__ = default(string);
                            long __OperationId__ = default(long);

                            for (int i = 0; i < length; i++)
                            {
                                ReadOnlySpan<byte> stringKey = global::MessagePack.Internal.CodeGenHelpers.ReadStringSpan(ref reader);

                                switch (stringKey.Length)
                                {
                                    case 7:
                                        // Here the seven-byte command key is accepted and its
                                        // value stored, not skipped.
                                        if (global::MessagePack.Internal.AutomataKeyGen.GetKey(ref stringKey) == 28268862397837155UL)
                                        {
                                            __Command__ = resolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                            continue;
                                        }

                                        break;
                                    case 4:
                                        if (global::MessagePack.Internal.AutomataKeyGen.GetKey(ref stringKey) == 1682534511UL)
                                        {
                                            __OperationId__ = reader.ReadInt64();
                                            continue;
                                        }

                                        break;
                                }

                                reader.Skip();
                            }

                            // The command goes through the constructor and OperationId through the
                            // initializer. With an empty map, the result gets a null command and
                            // OperationId 0.
                            var ____result = new global::MilaTix.Mioty.Structs.EmptyCommand(__Command__!)
                            {
                                OperationId = __OperationId__,
                            };
                            reader.Depth--;
                            return ____result;
                        }
                    }

                    /// <summary>
                    /// Writes a StatusResponse as ten entries. On reading, five values are always
                    /// assigned and four nullable readings are assigned only when their keys
                    /// appear.
                    /// </summary>
                    [global::System.Diagnostics.CodeAnalysis.SuppressMessage("", "SA1649", Justification = "Generated code.")]
                    [global::System.Diagnostics.CodeAnalysis.SuppressMessage("", "SA1402", Justification = "Generated code.")]
                    [global::System.Diagnostics.CodeAnalysis.SuppressMessage("", "SA1600", Justification = "Generated code.")]
                    internal sealed class StatusResponseFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::MilaTix.Mioty.Structs.StatusResponse>
                    {
                        private static global::System.ReadOnlySpan<byte> GetSpan_Command() => new byte[1 + 7] { 167, 99, 111, 109, 109, 97, 110, 100 };

                        private static global::System.ReadOnlySpan<byte> GetSpan_OperationId() => new byte[1 + 4] { 164, 111, 112, 73, 100 };

                        private static global::System.ReadOnlySpan<byte> GetSpan_StatusCode() => new byte[1 + 4] { 164, 99, 111, 100, 101 };

                        private static global::System.ReadOnlySpan<byte> GetSpan_Message() => new byte[1 + 7] { 167, 109, 101, 115, 115, 97, 103, 101 };

                        private static global::System.ReadOnlySpan<byte> GetSpan_Time() => new byte[1 + 4] { 164, 116, 105, 109, 101 };

                        private static global::System.ReadOnlySpan<byte> GetSpan_DutyCycle() => new byte[1 + 9] { 169, 100, 117, 116, 121, 67, 121, 99, 108, 101 };

                        private static global::System.ReadOnlySpan<byte> GetSpan_Uptime() => new byte[1 + 6] { 166, 117, 112, 116, 105, 109, 101 };

                        private static global::System.ReadOnlySpan<byte> GetSpan_SystemTemperature() => new byte[1 + 4] { 164, 116, 101, 109, 112 };

                        private static global::System.ReadOnlySpan<byte> GetSpan_CpuLoad() => new byte[1 + 7] { 167, 99, 112, 117, 76, 111, 97, 100 };

                        private static global::System.ReadOnlySpan<byte> GetSpan_MemoryLoad() => new byte[1 + 7] { 167, 109, 101, 109, 76, 111, 97, 100 };

                        public void Serialize(ref global::MessagePack.MessagePackWriter writer, global::MilaTix.Mioty.Structs.StatusResponse value, global::MessagePack.MessagePackSerializerOptions options)
                        {
                            if (value == null)
                            {
                                writer.WriteNil();
                                return;
                            }

                            global::MessagePack.IFormatterResolver resolver = options.Resolver;

                            // Ten, matching the ten key/value pairs written below.
                            writer.WriteMapHeader(10);
                            writer.WriteRaw(GetSpan_Command());
                            resolver.GetFormatterWithVerify<string>()!.Serialize(ref writer, value.Command, options);
                            writer.WriteRaw(GetSpan_OperationId());
                            writer.Write(value.OperationId);
                            writer.WriteRaw(GetSpan_StatusCode());
                            // StatusCode is read back with ReadInt32, so an incoming value outside
                            // the 32-bit range makes that read throw.
                            writer.Write(value.StatusCode);
                            writer.WriteRaw(GetSpan_Message());
                            resolver.GetFormatterWithVerify<string>()!.Serialize(ref writer, value.Message, options);
                            writer.WriteRaw(GetSpan_Time());
                            writer.Write(value.Time);
                            writer.WriteRaw(GetSpan_DutyCycle());
                            writer.Write(value.DutyCycle);
                            writer.WriteRaw(GetSpan_Uptime());
                            // The nullable ulong and the three nullable floats go through
                            // formatters, so null survives the round trip as nil.
                            resolver.GetFormatterWithVerify<ulong?>()!.Serialize(ref writer, value.Uptime, options);
                            writer.WriteRaw(GetSpan_SystemTemperature());
                            resolver.GetFormatterWithVerify<float?>()!.Serialize(ref writer, value.SystemTemperature, options);
                            writer.WriteRaw(GetSpan_CpuLoad());
                            resolver.GetFormatterWithVerify<float?>()!.Serialize(ref writer, value.CpuLoad, options);
                            writer.WriteRaw(GetSpan_MemoryLoad());
                            resolver.GetFormatterWithVerify<float?>()!.Serialize(ref writer, value.MemoryLoad, options);
                        }

                        public global::MilaTix.Mioty.Structs.StatusResponse Deserialize(ref global::MessagePack.MessagePackReader reader, global::MessagePack.MessagePackSerializerOptions options)
                        {
                            if (reader.TryReadNil())
                            {
                                return null!;
                            }

                            options.Security.DepthStep(ref reader);
                            IFormatterResolver resolver = options.Resolver;
                            int length = reader.ReadMapHeader();
                            // The five locals without flags are assigned to the result whether or
                            // not their keys appeared.
                            long __OperationId__ = default(long);
                            int __StatusCode__ = default(int);
                            string? __Message__ = default(string);
                            ulong __Time__ = default(ulong);
                            float __DutyCycle__ = default(float);
                            bool __Uptime__ = default(bool);
                            ulong? __Uptime__1 = default(ulong?);
                            bool __SystemTemperature__ = default(bool);
                            float? __SystemTemperature__1 = default(float?);
                            bool __CpuLoad__ = default(bool);
                            float? __CpuLoad__1 = default(float?);
                            bool __MemoryLoad__ = default(bool);
                            float? __MemoryLoad__1 = default(float?);

                            for (int i = 0; i < length; i++)
                            {
                                ReadOnlySpan<byte> stringKey = global::MessagePack.Internal.CodeGenHelpers.ReadStringSpan(ref reader);

                                switch (stringKey.Length)
                                {
                                    case 7:
                                        // Four seven-byte keys: the skipped command entry, two
                                        // nullable loads and the message string.
                                        switch (global::MessagePack.Internal.AutomataKeyGen.GetKey(ref stringKey))
                                        {
                                            case 28268862397837155UL:
                                                reader.Skip();
                                                continue;
                                            case 28254628322567533UL:
                                                __MemoryLoad__ = true;
                                                __MemoryLoad__1 = resolver.GetFormatterWithVerify<float?>().Deserialize(ref reader, options);
                                                continue;
                                            case 28254628323094627UL:
                                                __CpuLoad__ = true;
                                                __CpuLoad__1 = resolver.GetFormatterWithVerify<float?>().Deserialize(ref reader, options);
                                                continue;
                                            case 28542640894207341UL:
                                                // Message has no flag, so a missing key leaves it
                                                // null on the result.
                                                __Message__ = resolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                                continue;
                                        }

                                        break;
                                    case 4:
                                        // Four four-byte keys. SystemTemperature's key is also
                                        // four bytes long, so it is matched in this group.
                                        switch (global::MessagePack.Internal.AutomataKeyGen.GetKey(ref stringKey))
                                        {
                                            case 1682534511UL:
                                                __OperationId__ = reader.ReadInt64();
                                                continue;
                                            case 1701080931UL:
                                                // The int local then goes into StatusCode
                                                // unconditionally.
                                                __StatusCode__ = reader.ReadInt32();
                                                continue;
                                            case 1701669236UL:
                                                __Time__ = reader.ReadUInt64();
                                                continue;
                                            case 1886217588UL:
                                                __SystemTemperature__ = true;
                                                __SystemTemperature__1 = resolver.GetFormatterWithVerify<float?>().Deserialize(ref reader, options);
                                                continue;
                                        }

                                        break;
                                    case 9:
                                        // DutyCycle's key is the only nine-byte key here, so it is
                                        // compared whole rather than packed.
                                        if (global::System.MemoryExtensions.SequenceEqual(stringKey, GetSpan_DutyCycle().Slice(1)))
                                        {
                                            __DutyCycle__ = reader.ReadSingle();
                                            continue;
                                        }

                                        break;
                                    case 6:
                                        // The six-byte key for Uptime fits in one packed value.
                                        if (global::MessagePack.Internal.AutomataKeyGen.GetKey(ref stringKey) == 111520595079285UL)
                                        {
                                            __Uptime__ = true;
                                            __Uptime__1 = resolver.GetFormatterWithVerify<ulong?>().Deserialize(ref reader, options);
                                            continue;
                                        }

                                        break;
                                }

                                reader.Skip();
                            }

                            // Unflagged values are assigned even when absent. A missing Time
                            // becomes 0 and a missing DutyCycle 0.
                            var ____result = new global::MilaTix.Mioty.Structs.StatusResponse()
                            {
                                OperationId = __OperationId__,
                                StatusCode = __StatusCode__,
                                Message = __Message__,
                                Time = __Time__,
                                DutyCycle = __DutyCycle__,
                            };
                            if (__Uptime__)
                            {
                                ____result.Uptime = __Uptime__1;
                            }

                            if (__SystemTemperature__)
                            {
                                ____result.SystemTemperature = __SystemTemperature__1;
                            }

                            if (__CpuLoad__)
                            {
                                ____result.CpuLoad = __CpuLoad__1;
                            }

                            if (__MemoryLoad__)
                            {
                                ____result.MemoryLoad = __MemoryLoad__1;
                            }

                            // Balances the DepthStep taken after the nil check.
                            reader.Depth--;
                            return ____result;
                        }
                    }

                    /// <summary>
                    /// Writes four float lists with no command or operation id. On reading, all
                    /// four lists are passed to the constructor.
                    /// </summary>
                    [global::System.Diagnostics.CodeAnalysis.SuppressMessage("", "SA1649", Justification = "Generated code.")]
                    [global::System.Diagnostics.CodeAnalysis.SuppressMessage("", "SA1402", Justification = "Generated code.")]
                    [global::System.Diagnostics.CodeAnalysis.SuppressMessage("", "SA1600", Justification = "Generated code.")]
                    internal sealed class SubpacketsFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::MilaTix.Mioty.Structs.Subpackets>
                    {
                        /// <summary>
                        /// A three-byte key; the reader matches it as one packed value.
                        /// </summary>
                        private static global::System.ReadOnlySpan<byte> GetSpan_SNRs() => new byte[1 + 3] { 163, 115, 110, 114 };

                        private static global::System.ReadOnlySpan<byte> GetSpan_RSSIs() => new byte[1 + 4] { 164, 114, 115, 115, 105 };

                        private static global::System.ReadOnlySpan<byte> GetSpan_FrequencyOffsets() => new byte[1 + 7] { 167, 102, 114, 101, 113, 79, 102, 102 };

                        private static global::System.ReadOnlySpan<byte> GetSpan_Phases() => new byte[1 + 5] { 165, 112, 104, 97, 115, 101 };

                        public void Serialize(ref global::MessagePack.MessagePackWriter writer, global::MilaTix.Mioty.Structs.Subpackets value, global::MessagePack.MessagePackSerializerOptions options)
                        {
                            if (value == null)
                            {
                                writer.WriteNil();
                                return;
                            }

                            global::MessagePack.IFormatterResolver resolver = options.Resolver;

                            // Four, matching the four list entries written below.
                            writer.WriteMapHeader(4);
                            writer.WriteRaw(GetSpan_SNRs());
                            // Each list goes through the resolver's IReadOnlyList<float>
                            // formatter, which this resolver supplies as
                            // InterfaceReadOnlyListFormatter<float>. A null list is written as
                            // nil.
                            resolver.GetFormatterWithVerify<global::System.Collections.Generic.IReadOnlyList<float>>()!.Serialize(ref writer, value.SNRs, options);
                            writer.WriteRaw(GetSpan_RSSIs());
                            resolver.GetFormatterWithVerify<global::System.Collections.Generic.IReadOnlyList<float>>()!.Serialize(ref writer, value.RSSIs, options);
                            writer.WriteRaw(GetSpan_FrequencyOffsets());
                            resolver.GetFormatterWithVerify<global::System.Collections.Generic.IReadOnlyList<float>>()!.Serialize(ref writer, value.FrequencyOffsets, options);
                            writer.WriteRaw(GetSpan_Phases());
                            resolver.GetFormatterWithVerify<global::System.Collections.Generic.IReadOnlyList<float>>()!.Serialize(ref writer, value.Phases, options);
                        }

                        public global::MilaTix.Mioty.Structs.Subpackets Deserialize(ref global::MessagePack.MessagePackReader reader, global::MessagePack.MessagePackSerializerOptions options)
                        {
                            if (reader.TryReadNil())
                            {
                                return null!;
                            }

                            options.Security.DepthStep(ref reader);
                            IFormatterResolver resolver = options.Resolver;
                            int length = reader.ReadMapHeader();
                            // No flags here: a list whose key is absent stays null and reaches the
                            // constructor as null.
                            global::System.Collections.Generic.IReadOnlyList<float> __SNRs__ = default(global::System.Collections.Generic.IReadOnlyList<float>);
                            global::System.Collections.Generic.IReadOnlyList<float> __RSSIs__ = default(global::System.Collections.Generic.IReadOnlyList<float>);
                            global::System.Collections.Generic.IReadOnlyList<float> __FrequencyOffsets__ = default(global::System.Collections.Generic.IReadOnlyList<float>);
                            global::System.Collections.Generic.IReadOnlyList<float> __Phases__ = default(global::System.Collections.Generic.IReadOnlyList<float>);

                            for (int i = 0; i < length; i++)
                            {
                                ReadOnlySpan<byte> stringKey = global::MessagePack.Internal.CodeGenHelpers.ReadStringSpan(ref reader);

                                // Every key here has a different length, so each length case
                                // checks a single packed value.
                                switch (stringKey.Length)
                                {
                                    case 3:
                                        if (global::MessagePack.Internal.AutomataKeyGen.GetKey(ref stringKey) == 7499379UL)
                                        {
                                            __SNRs__ = resolver.GetFormatterWithVerify<global::System.Collections.Generic.IReadOnlyList<float>>().Deserialize(ref reader, options);
                                            continue;
                                        }

                                        break;
                                    case 4:
                                        if (global::MessagePack.Internal.AutomataKeyGen.GetKey(ref stringKey) == 1769173874UL)
                                        {
                                            __RSSIs__ = resolver.GetFormatterWithVerify<global::System.Collections.Generic.IReadOnlyList<float>>().Deserialize(ref reader, options);
                                            continue;
                                        }

                                        break;
                                    case 7:
                                        if (global::MessagePack.Internal.AutomataKeyGen.GetKey(ref stringKey) == 28822939015410278UL)
                                        {
                                            __FrequencyOffsets__ = resolver.GetFormatterWithVerify<global::System.Collections.Generic.IReadOnlyList<float>>().Deserialize(ref reader, options);
                                            continue;
                                        }

                                        break;
                                    case 5:
                                        if (global::MessagePack.Internal.AutomataKeyGen.GetKey(ref stringKey) == 435727460464UL)
                                        {
                                            __Phases__ = resolver.GetFormatterWithVerify<global::System.Collections.Generic.IReadOnlyList<float>>().Deserialize(ref reader, options);
                                            continue;
                                        }

                                        break;
                                }

                                reader.Skip();
                            }

                            // The four lists share one type, so passing them in another order
                            // would still compile. The argument order must match the constructor's
                            // parameters.
                            var ____result = new global::MilaTix.Mioty.Structs.Subpackets(
                                __SNRs__!,
                                __RSSIs__!,
                                __FrequencyOffsets__!,
                                __Phases__!);
                            // Balances the DepthStep taken after the nil check.
                            reader.Depth--;
                            return ____result;
                        }
                    }

                    /// <summary>
                    /// Writes an Uplink as sixteen entries, including a nested Subpackets map. On
                    /// reading, Payload and Crcs are assigned unconditionally, and the other
                    /// optional properties are assigned only when seen.
                    /// </summary>
                    [global::System.Diagnostics.CodeAnalysis.SuppressMessage("", "SA1649", Justification = "Generated code.")]
                    [global::System.Diagnostics.CodeAnalysis.SuppressMessage("", "SA1402", Justification = "Generated code.")]
                    [global::System.Diagnostics.CodeAnalysis.SuppressMessage("", "SA1600", Justification = "Generated code.")]
                    internal sealed class UplinkFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::MilaTix.Mioty.Structs.Uplink>
                    {
                        private static global::System.ReadOnlySpan<byte> GetSpan_Command() => new byte[1 + 7] { 167, 99, 111, 109, 109, 97, 110, 100 };

                        private static global::System.ReadOnlySpan<byte> GetSpan_OperationId() => new byte[1 + 4] { 164, 111, 112, 73, 100 };

                        private static global::System.ReadOnlySpan<byte> GetSpan_Payload() => new byte[1 + 7] { 167, 112, 97, 121, 108, 111, 97, 100 };

                        private static global::System.ReadOnlySpan<byte> GetSpan_TranscieverTime() => new byte[1 + 7] { 167, 116, 114, 120, 84, 105, 109, 101 };

                        private static global::System.ReadOnlySpan<byte> GetSpan_ReceptionTime() => new byte[1 + 7] { 167, 115, 121, 115, 84, 105, 109, 101 };

                        private static global::System.ReadOnlySpan<byte> GetSpan_BandFrequency() => new byte[1 + 8] { 168, 98, 97, 110, 100, 70, 114, 101, 113 };

                        /// <summary>
                        /// This seven-byte key is matched by the same packed value as
                        /// SubpacketsFormatter's frequency-offsets key. Likewise, the SNR and RSSI
                        /// keys here match the SNRs and RSSIs keys there.
                        /// </summary>
                        private static global::System.ReadOnlySpan<byte> GetSpan_FrequencyOffset() => new byte[1 + 7] { 167, 102, 114, 101, 113, 79, 102, 102 };

                        private static global::System.ReadOnlySpan<byte> GetSpan_SNR() => new byte[1 + 3] { 163, 115, 110, 114 };

                        private static global::System.ReadOnlySpan<byte> GetSpan_RSSI() => new byte[1 + 4] { 164, 114, 115, 115, 105 };

                        private static global::System.ReadOnlySpan<byte> GetSpan_EquivalentSNR() => new byte[1 + 5] { 165, 101, 113, 83, 110, 114 };

                        private static global::System.ReadOnlySpan<byte> GetSpan_Subpackets() => new byte[1 + 10] { 170, 115, 117, 98, 112, 97, 99, 107, 101, 116, 115 };

                        private static global::System.ReadOnlySpan<byte> GetSpan_MACMode() => new byte[1 + 7] { 167, 109, 97, 99, 77, 111, 100, 101 };

                        private static global::System.ReadOnlySpan<byte> GetSpan_CarrierSpacing() => new byte[1 + 9] { 169, 99, 97, 114, 114, 83, 112, 97, 99, 101 };

                        private static global::System.ReadOnlySpan<byte> GetSpan_PatternGroup() => new byte[1 + 7] { 167, 112, 97, 116, 116, 71, 114, 112 };

                        private static global::System.ReadOnlySpan<byte> GetSpan_PatternNumber() => new byte[1 + 7] { 167, 112, 97, 116, 116, 78, 117, 109 };

                        /// <summary>
                        /// A three-byte key, unlike the five-byte key DownlinkFormatter writes for
                        /// its Crcs property. The two classes therefore use different keys for that
                        /// property.
                        /// </summary>
                        private static global::System.ReadOnlySpan<byte> GetSpan_Crcs() => new byte[1 + 3] { 163, 99, 114, 99 };

                        public void Serialize(ref global::MessagePack.MessagePackWriter writer, global::MilaTix.Mioty.Structs.Uplink value, global::MessagePack.MessagePackSerializerOptions options)
                        {
                            if (value == null)
                            {
                                writer.WriteNil();
                                return;
                            }

                            global::MessagePack.IFormatterResolver resolver = options.Resolver;

                            // Sixteen, matching the pairs written below.
                            writer.WriteMapHeader(16);
                            writer.WriteRaw(GetSpan_Command());
                            resolver.GetFormatterWithVerify<string>()!.Serialize(ref writer, value.Command, options);
                            writer.WriteRaw(GetSpan_OperationId());
                            writer.Write(value.OperationId);
                            writer.WriteRaw(GetSpan_Payload());
                            resolver.GetFormatterWithVerify<global::System.Collections.Generic.IReadOnlyList<byte>>()!.Serialize(ref writer, value.Payload, options);
                            writer.WriteRaw(GetSpan_TranscieverTime());
                            writer.Write(value.TranscieverTime);
                            writer.WriteRaw(GetSpan_ReceptionTime());
                            writer.Write(value.ReceptionTime);
                            writer.WriteRaw(GetSpan_BandFrequency());
                            // BandFrequency, FrequencyOffset, SNR, RSSI and EquivalentSNR are read
                            // back with ReadSingle into float locals.
                            writer.Write(value.BandFrequency);
                            writer.WriteRaw(GetSpan_FrequencyOffset());
                            writer.Write(value.FrequencyOffset);
                            writer.WriteRaw(GetSpan_SNR());
                            writer.Write(value.SNR);
                            writer.WriteRaw(GetSpan_RSSI());
                            writer.Write(value.RSSI);
                            writer.WriteRaw(GetSpan_EquivalentSNR());
                            writer.Write(value.EquivalentSNR);
                            writer.WriteRaw(GetSpan_Subpackets());
                            // The nested Subpackets object goes through the resolver, which yields
                            // SubpacketsFormatter when this resolver is in the options' chain. It
                            // is written as its own four-entry map, or as nil when null.
                            resolver.GetFormatterWithVerify<global::MilaTix.Mioty.Structs.Subpackets>()!.Serialize(ref writer, value.Subpackets, options);
                            writer.WriteRaw(GetSpan_MACMode());
                            writer.Write(value.MACMode);
                            writer.WriteRaw(GetSpan_CarrierSpacing());
                            writer.Write(value.CarrierSpacing);
                            writer.WriteRaw(GetSpan_PatternGroup());
                            writer.Write(value.PatternGroup);
                            writer.WriteRaw(GetSpan_PatternNumber());
                            // PatternNumber is read back with ReadInt32, while PatternGroup is
                            // read back with ReadByte.
                            writer.Write(value.PatternNumber);
                            writer.WriteRaw(GetSpan_Crcs());
                            resolver.GetFormatterWithVerify<global::System.Collections.Generic.IReadOnlyList<byte>>()!.Serialize(ref writer, value.Crcs, options);
                        }

                        public global::MilaTix.Mioty.Structs.Uplink Deserialize(ref global::MessagePack.MessagePackReader reader, global::MessagePack.MessagePackSerializerOptions options)
                        {
                            if (reader.TryReadNil())
                            {
                                return null!;
                            }

                            // A nested Subpackets read steps the depth once more, so it counts one
                            // level deeper against the same limit.
                            options.Security.DepthStep(ref reader);
                            IFormatterResolver resolver = options.Resolver;
                            int length = reader.ReadMapHeader();
                            long __OperationId__ = default(long);
                            // Payload and Crcs have no flags, so absent keys leave them null on
                            // the result.
                            global::System.Collections.Generic.IReadOnlyList<byte> __Payload__ = default(global::System.Collections.Generic.IReadOnlyList<byte>);
                            bool __TranscieverTime__ = default(bool);
                            ulong __TranscieverTime__1 = default(ulong);
                            bool __ReceptionTime__ = default(bool);
                            ulong __ReceptionTime__1 = default(ulong);
                            bool __BandFrequency__ = default(bool);
                            float __BandFrequency__1 = default(float);
                            bool __FrequencyOffset__ = default(bool);
                            float __FrequencyOffset__1 = default(float);
                            bool __SNR__ = default(bool);
                            float __SNR__1 = default(float);
                            bool __RSSI__ = default(bool);
                            float __RSSI__1 = default(float);
                            bool __EquivalentSNR__ = default(bool);
                            float __EquivalentSNR__1 = default(float);
                            bool __Subpackets__ = default(bool);
                            global::MilaTix.Mioty.Structs.Subpackets? __Subpackets__1 = default(global::MilaTix.Mioty.Structs.Subpackets);
                            bool __MACMode__ = default(bool);
                            byte __MACMode__1 = default(byte);
                            bool __CarrierSpacing__ = default(bool);
                            byte __CarrierSpacing__1 = default(byte);
                            bool __PatternGroup__ = default(bool);
                            byte __PatternGroup__1 = default(byte);
                            bool __PatternNumber__ = default(bool);
                            int __PatternNumber__1 = default(int);
                            global::System.Collections.Generic.IReadOnlyList<byte> __Crcs__ = default(global::System.Collections.Generic.IReadOnlyList<byte>);

                            for (int i = 0; i < length; i++)
                            {
                                ReadOnlySpan<byte> stringKey = global::MessagePack.Internal.CodeGenHelpers.ReadStringSpan(ref reader);

                                switch (stringKey.Length)
                                {
                                    case 7:
                                        // Eight seven-byte keys, including the skipped command
                                        // entry. Each is matched by one packed value.
                                        switch (global::MessagePack.Internal.AutomataKeyGen.GetKey(ref stringKey))
                                        {
                                            case 28268862397837155UL:
                                                reader.Skip();
                                                continue;
                                            case 28254628860223856UL:
                                                __Payload__ = resolver.GetFormatterWithVerify<global::System.Collections.Generic.IReadOnlyList<byte>>().Deserialize(ref reader, options);
                                                continue;
                                            case 28549271803949684UL:
                                                __TranscieverTime__ = true;
                                                __TranscieverTime__1 = reader.ReadUInt64();
                                                continue;
                                            case 28549271803623795UL:
                                                __ReceptionTime__ = true;
                                                __ReceptionTime__1 = reader.ReadUInt64();
                                                continue;
                                            case 28822939015410278UL:
                                                __FrequencyOffset__ = true;
                                                __FrequencyOffset__1 = reader.ReadSingle();
                                                continue;
                                            case 28539401850282349UL:
                                                __MACMode__ = true;
                                                __MACMode__1 = reader.ReadByte();
                                                continue;
                                            case 31650848613622128UL:
                                                __PatternGroup__ = true;
                                                __PatternGroup__1 = reader.ReadByte();
                                                continue;
                                            case 30809752283144560UL:
                                                __PatternNumber__ = true;
                                                __PatternNumber__1 = reader.ReadInt32();
                                                continue;
                                        }

                                        break;
                                    case 4:
                                        // Two four-byte keys: OperationId and RSSI.
                                        switch (global::MessagePack.Internal.AutomataKeyGen.GetKey(ref stringKey))
                                        {
                                            case 1682534511UL:
                                                __OperationId__ = reader.ReadInt64();
                                                continue;
                                            case 1769173874UL:
                                                __RSSI__ = true;
                                                __RSSI__1 = reader.ReadSingle();
                                                continue;
                                        }

                                        break;
                                    case 8:
                                        // The eight-byte key for BandFrequency fills exactly one
                                        // packed value.
                                        if (global::MessagePack.Internal.AutomataKeyGen.GetKey(ref stringKey) == 8171062745591865698UL)
                                        {
                                            __BandFrequency__ = true;
                                            __BandFrequency__1 = reader.ReadSingle();
                                            continue;
                                        }

                                        break;
                                    case 3:
                                        // Two three-byte keys: SNR and Crcs.
                                        switch (global::MessagePack.Internal.AutomataKeyGen.GetKey(ref stringKey))
                                        {
                                            case 7499379UL:
                                                __SNR__ = true;
                                                __SNR__1 = reader.ReadSingle();
                                                continue;
                                            case 6517347UL:
                                                __Crcs__ = resolver.GetFormatterWithVerify<global::System.Collections.Generic.IReadOnlyList<byte>>().Deserialize(ref reader, options);
                                                continue;
                                        }

                                        break;
                                    case 5:
                                        // The five-byte key for EquivalentSNR fits in one packed
                                        // value.
                                        if (global::MessagePack.Internal.AutomataKeyGen.GetKey(ref stringKey) == 491477234021UL)
                                        {
                                            __EquivalentSNR__ = true;
                                            __EquivalentSNR__1 = reader.ReadSingle();
                                            continue;
                                        }

                                        break;
                                    case 10:
                                        // Unlike Downlink's ten-byte keys, this one is compared in
                                        // full with SequenceEqual, since it is the only key of its
                                        // length here.
                                        if (global::System.MemoryExtensions.SequenceEqual(stringKey, GetSpan_Subpackets().Slice(1)))
                                        {
                                            __Subpackets__ = true;
                                            // Reads the nested map through SubpacketsFormatter by
                                            // way of the resolver. That formatter's own depth step
                                            // and decrement nest inside this one.
                                            __Subpackets__1 = resolver.GetFormatterWithVerify<global::MilaTix.Mioty.Structs.Subpackets>().Deserialize(ref reader, options);
                                            continue;
                                        }

                                        break;
                                    case 9:
                                        // The only nine-byte key in this class, compared in full.
                                        if (global::System.MemoryExtensions.SequenceEqual(stringKey, GetSpan_CarrierSpacing().Slice(1)))
                                        {
                                            __CarrierSpacing__ = true;
                                            __CarrierSpacing__1 = reader.ReadByte();
                                            continue;
                                        }

                                        break;
                                }

                                reader.Skip();
                            }

                            // Payload and Crcs are assigned with null-forgiving markers, so an
                            // absent key gives them null.
                            var ____result = new global::MilaTix.Mioty.Structs.Uplink()
                            {
                                OperationId = __OperationId__,
                                Payload = __Payload__!,
                                Crcs = __Crcs__!,
                            };
                            if (__TranscieverTime__)
                            {
                                ____result.TranscieverTime = __TranscieverTime__1;
                            }

                            if (__ReceptionTime__)
                            {
                                ____result.ReceptionTime = __ReceptionTime__1;
                            }

                            if (__BandFrequency__)
                            {
                                ____result.BandFrequency = __BandFrequency__1;
                            }

                            if (__FrequencyOffset__)
                            {
                                ____result.FrequencyOffset = __FrequencyOffset__1;
                            }

                            if (__SNR__)
                            {
                                ____result.SNR = __SNR__1;
                            }

                            if (__RSSI__)
                            {
                                ____result.RSSI = __RSSI__1;
                            }

                            if (__EquivalentSNR__)
                            {
                                ____result.EquivalentSNR = __EquivalentSNR__1;
                            }

                            // A nil value for the Subpackets key still sets the flag, so
                            // Subpackets is assigned null here.
                            if (__Subpackets__)
                            {
                                ____result.Subpackets = __Subpackets__1!;
                            }

                            if (__MACMode__)
                            {
                                ____result.MACMode = __MACMode__1;
                            }

                            if (__CarrierSpacing__)
                            {
                                ____result.CarrierSpacing = __CarrierSpacing__1;
                            }

                            if (__PatternGroup__)
                            {
                                ____result.PatternGroup = __PatternGroup__1;
                            }

                            if (__PatternNumber__)
                            {
                                ____result.PatternNumber = __PatternNumber__1;
                            }

                            // Balances the DepthStep taken after the nil check.
                            reader.Depth--;
                            return ____result;
                        }
                    }
                }
            }
        }
    }
}
