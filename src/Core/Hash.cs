/*
 * Reduces a set of fields to one 64-bit value. Each field becomes a long first: strings via their
 * ASCII bytes folded with a multiply-and-add, DateTime via its OLE Automation double, and doubles
 * via their raw bits, each XORed with a fixed MASK. The span-of-long overload then XOR-combines
 * the per-field values. The public overloads differ only in which fields go in and in what order.
 * License.ToXML uses the image overload to write its Key, and License.FromXML uses it to check
 * that Key.
 */
using System;
using System.Text;

namespace PRIVARA.Core;
internal static class Hash
{
    /// <summary>
    /// Built once by the static constructor and mixed into every scalar field hash and into the
    /// start value of the byte fold.
    /// </summary>
    private static readonly long MASK;
    static Hash() {
        MASK = 0;
        // Bit 0 is never set; bit i (1..63) is set when IsPrime(i + 1) returns true.
        for (int i = 1; i < 64; i++)
        {
            if (IsPrime(i + 1)) MASK |= 1L << i;
        }
    }

    /// <summary>
    /// Trial division by i from 2 while i * i &lt; n; returns false at the first divisor found and
    /// true otherwise.
    /// </summary>
    private static bool IsPrime(int n)
    {
        for (int i = 2; i * i < n; i++) if (n % i == 0) return false;
        return true;
    }

    /// <summary>
    /// The Date is reduced through its ExcelDate value cast to Int64, so only that number takes
    /// part in the hash.
    /// </summary>
    public static long GetHash(string name, Date validForm, string XML,
                                DateTime dt1, string user1)
    => GetHash([
                GetHash(name), GetHash((Int64)validForm.ExcelDate),
                GetHash(XML), GetHash(dt1), GetHash(user1)
            ]);

    public static long GetHash(string name, Date validForm, string XML,
                                DateTime dt1, string user1,
                                DateTime dt2, string user2)
    => GetHash([
                GetHash(name), GetHash((Int64)validForm.ExcelDate),
                GetHash(XML), GetHash(dt1), GetHash(user1),
                GetHash(dt2), GetHash(user2)
            ]);

    public static long GetHash(string name, Date refDate, DateTime datetime1, string user1)
    => GetHash([
                GetHash(name), GetHash((Int64)refDate.ExcelDate),
                GetHash(datetime1), GetHash(user1)
            ]);

    public static long GetHash(string name, Date refDate,
                                DateTime datetime1, string user1,
                                DateTime datetime2, string user2)
    => GetHash([
                GetHash(name), GetHash((Int64)refDate.ExcelDate),
                GetHash(datetime1), GetHash(user1),
                GetHash(datetime2), GetHash(user2)
            ]);

    /// <summary>
    /// version.ToString(3) gives Major.Minor.Build; it throws ArgumentException when the Version
    /// has no Build component.
    /// </summary>
    public static long GetHash(string name, Date validTo, Version version, byte[] imageData)
    => GetHash([
                GetHash(name), GetHash((Int64)validTo.ExcelDate),
                GetHash(version.ToString(3)), GetHash(imageData)
            ]);

    private static long GetHash(long x) => x ^ MASK;
    /// <summary>
    /// true maps to ~MASK and false to MASK.
    /// </summary>
    private static long GetHash(bool x) => x ? ~MASK : MASK;
    /// <summary>
    /// Reinterprets the eight bytes of the double as a long, so 0.0 and -0.0 give different
    /// results.
    /// </summary>
    private static unsafe long GetHash(double x) { void* temp = &x; return *(Int64*)temp ^ MASK; }
    private static unsafe long GetHash(DateTime x) => GetHash(x.ToOADate());
    /// <summary>
    /// ASCII encoding turns every non-ASCII character into '?', so strings that differ only in such
    /// characters hash alike. A null string throws.
    /// </summary>
    private static unsafe long GetHash(string x) => GetHash(Encoding.ASCII.GetBytes(x));
    private static long GetHash(Span<byte> x)
    {
        long hash = MASK;
        // An empty input returns MASK. For the bytes {1, 2} the result is (7517 * MASK + 1) * 7517
        // + 2, wrapping silently on overflow because the code is unchecked by default.
        for (int i = 0; i < x.Length; i++) hash = 7517 * hash + x[i];
        return hash;
    }

    private static long GetHash(Span<long> longArray)
    {
        // Needs at least one element; every public overload passes four to seven.
        long hash = longArray[0];
        for (int i = 1; i < longArray.Length; i++)
        {
            long l = longArray[i];
            if ((i & 1) == 1) Shuffle1(l);
            if ((i & 2) == 2) Shuffle2(l);
            if ((i & 4) == 4) Shuffle4(l);
            hash ^= l;
        }
        return hash;
    }

    /// <summary>
    /// Swaps the two bytes inside each 16-bit pair, turning bytes 0..7 into 1,0,3,2,5,4,7,6.
    /// </summary>
    private static unsafe long Shuffle1(long src)
    {
        long dest;
        byte* p1 = (byte*)&dest;
        byte* p2 = (byte*)&src;
        p1[0] = p2[1];
        p1[1] = p2[0];
        p1[2] = p2[3];
        p1[3] = p2[2];
        p1[4] = p2[5];
        p1[5] = p2[4];
        p1[6] = p2[7];
        p1[7] = p2[6];
        return dest;
    }

    /// <summary>
    /// Swaps the 16-bit units inside each 32-bit half.
    /// </summary>
    private static unsafe long Shuffle2(long src)
    {
        long dest;
        short* p1 = (short*)&dest;
        short* p2 = (short*)&src;
        p1[0] = p2[1];
        p1[1] = p2[0];
        p1[2] = p2[3];
        p1[3] = p2[2];
        return dest;
    }

    /// <summary>
    /// Swaps the two 32-bit halves: 0x0000000100000002 becomes 0x0000000200000001.
    /// </summary>
    private static unsafe long Shuffle4(long src)
    {
        long dest;
        int* p1 = (int*)&dest;
        int* p2 = (int*)&src;
        p1[0] = p2[1];
        p1[1] = p2[0];
        return dest;
    }

}
