// Stand-in for the native half of the POS terminal's ECR library (absent here): the TLV container
// and the typed requests and responses that read their EcrConstantsCs tags from one.
// Compiled into the soldetec assembly.
using System.Collections.Generic;
using System.Globalization;
using soldetec;

namespace dalsalin
{
    /// <summary>
    /// Tag table: every value keeps its text (unmanaged UTF-8, owned by the table) and, when it is
    /// a number, the number. The table itself is a managed dictionary held through a GCHandle.
    /// </summary>
    public unsafe struct TLVContainer
    {
        private struct Entry
        {
            public bool IsNumber;
            public long Number;
            public nint Text;
        }

        private nint table;

        private Dictionary<ushort, Entry> Table => Native.target<Dictionary<ushort, Entry>>(table);

        public void construct()
        {
            table = Native.handle(new Dictionary<ushort, Entry>());
        }

        public void construct(ref TLVContainer owner)
        {
            construct();
            foreach (var pair in owner.Table)
                put(pair.Key, pair.Value.IsNumber, pair.Value.Number, Native.copy((sbyte*)pair.Value.Text));
        }

        public void destruct()
        {
            clear();
            Native.freeHandle(ref table);
        }

        public void clear()
        {
            var entries = Table;
            foreach (var entry in entries.Values)
                Native.deleteArray((sbyte*)entry.Text);
            entries.Clear();
        }

        public void add1(ushort tag, long value) => put(tag, true, value, Native.copy(value.ToString(CultureInfo.InvariantCulture)));
        public void add1(ushort tag, int value) => add1(tag, (long)value);
        public void add1(ushort tag, short value) => add1(tag, (long)value);
        public void add1(ushort tag, sbyte value) => add1(tag, (long)value);

        /// <summary>Text values that read as a whole number also answer as that number.</summary>
        public void add1(ushort tag, sbyte* value)
        {
            if (value == null)
                return;
            var isNumber = long.TryParse(new string(value), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var number);
            put(tag, isNumber, number, Native.copy(value));
        }

        public long getLong(ushort tag, long defaultValue)
            => Table.TryGetValue(tag, out var entry) && entry.IsNumber ? entry.Number : defaultValue;

        /// <summary>Valid until the tag is replaced or the container is cleared.</summary>
        public sbyte* getString(ushort tag)
            => Table.TryGetValue(tag, out var entry) ? (sbyte*)entry.Text : null;

        private void put(ushort tag, bool isNumber, long number, sbyte* text)
        {
            var entries = Table;
            if (entries.TryGetValue(tag, out var old))
                Native.deleteArray((sbyte*)old.Text);
            entries[tag] = new Entry { IsNumber = isNumber, Number = number, Text = (nint)text };
        }
    }

    /// <summary>Every request and response is a TLV container; the typed ones only read other tags.</summary>
    public unsafe struct BaseRequest
    {
        public TLVContainer tlv;
        public long getCrn() => tlv.getLong(EcrConstantsCs.TagCrn, 0);
        public void destruct() => tlv.destruct();
    }

    public unsafe struct BaseResponse
    {
        public TLVContainer tlv;
        public long getCrn() => tlv.getLong(EcrConstantsCs.TagCrn, 0);
        public sbyte* getRespCode() => tlv.getString(EcrConstantsCs.TagResponseCode);
        public sbyte* getMessage() => tlv.getString(EcrConstantsCs.TagMessage);
        public uint getResult() => (uint)tlv.getLong(EcrConstantsCs.TagResult, 0);
        public sbyte* getReceipt() => tlv.getString(EcrConstantsCs.TagReceipt);
        public long getAmount() => tlv.getLong(EcrConstantsCs.TagAmount, 0);
        public void destruct() => tlv.destruct();
    }

    internal unsafe struct InfoRequest
    {
        public BaseRequest request;
        public uint getCode() => (uint)request.tlv.getLong(EcrConstantsCs.TagCode, 0);
        public sbyte* getValue() => request.tlv.getString(EcrConstantsCs.TagValue);
    }

    internal unsafe struct CompletionRequest
    {
        public BaseRequest request;
        public long getAmount() => request.tlv.getLong(EcrConstantsCs.TagAmount, 0);
        public uint getCurrency() => (uint)request.tlv.getLong(EcrConstantsCs.TagCurrency, 0);
    }

    internal unsafe struct LogonResponse
    {
        public BaseResponse response;
        public sbyte* getReceipt() => response.getReceipt();
    }

    internal unsafe struct CardVerificationResponse
    {
        public BaseResponse response;
        public sbyte* getReceipt() => response.getReceipt();
    }

    internal unsafe struct GetRecordResponse
    {
        public BaseResponse response;
        public long getAmount() => response.getAmount();
        public sbyte* getReceipt() => response.getReceipt();
    }

    internal unsafe struct BalanceResponse
    {
        public BaseResponse response;
        public long getAmount() => response.getAmount();
        public sbyte* getReceipt() => response.getReceipt();
    }

    internal unsafe struct CompletionResponse
    {
        public BaseResponse response;
        public long getAmount() => response.getAmount();
        public sbyte* getReceipt() => response.getReceipt();
    }
}
