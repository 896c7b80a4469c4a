/*
 * Builds a dBASE table in memory and writes it to a file in one call. The table is a 32-byte fixed
 * header, one 32-byte descriptor per entry in Fields, the 0x0D terminator, and then one
 * fixed-length record per Qso. Each record is a deletion byte followed by every field in Fields
 * order, space-padded. Only the columns set in the per-record dictionary are filled.
 */
using System.Text;

namespace DalriRix.Agent.Tests;

/// <summary>Writes a small Hamlog.hdb (dBASE layout with HAMLOG's fields) for the tests.</summary>
internal static class HdbTestFile
{
    internal sealed record Qso(string Call, int Day, string Remarks1 = "", bool Deleted = false);

    private static readonly (string Name, int Length)[] Fields =
    [
        ("CALLS", 7), ("IGN", 3), ("DATE", 4), ("TIME", 2), ("CODE", 6), ("GL", 6), ("QSL", 3), ("FLAG", 2),
        ("HIS", 6), ("MY", 6), ("FREQ", 9), ("MODE", 6), ("NAME", 12), ("QTH", 12), ("RMK1", 20), ("RMK2", 20)
    ];

    public static void Write(string path, params Qso[] qsos)
    {
        // One deletion-flag byte plus the field widths: 1 + 124 = 125 bytes per record.
        var recordLength = 1 + Fields.Sum(field => field.Length);
        // Fixed header, 16 descriptors and the terminator byte: 32 + 512 + 1 = 545.
        var headerLength = 32 + 32 * Fields.Length + 1;
        using var output = new MemoryStream();
        var fixedHeader = new byte[32];
        fixedHeader[0] = 3;
        // Offsets 4, 8 and 10 hold the record count, header length and record length, as the dBASE
        // layout places them.
        BitConverter.GetBytes((uint)qsos.Length).CopyTo(fixedHeader, 4);
        BitConverter.GetBytes((ushort)headerLength).CopyTo(fixedHeader, 8);
        BitConverter.GetBytes((ushort)recordLength).CopyTo(fixedHeader, 10);
        output.Write(fixedHeader, 0, 32);
        foreach (var (name, length) in Fields)
        {
            var descriptor = new byte[32];
            Encoding.ASCII.GetBytes(name).CopyTo(descriptor, 0);
            // A descriptor's name starts at offset 0 and its width sits at offset 16.
            descriptor[16] = (byte)length;
            output.Write(descriptor, 0, 32);
        }

        output.WriteByte(0x0d);
        foreach (var qso in qsos)
        {
            var values = new Dictionary<string, byte[]>
            {
                ["CALLS"] = Encoding.ASCII.GetBytes(qso.Call),
                ["DATE"] = [20, 24, 5, (byte)qso.Day],
                ["TIME"] = [12, 30],
                ["FLAG"] = [0, 0],
                ["HIS"] = Encoding.ASCII.GetBytes("599"),
                ["MY"] = Encoding.ASCII.GetBytes("579"),
                ["FREQ"] = Encoding.ASCII.GetBytes("7.041"),
                ["MODE"] = Encoding.ASCII.GetBytes("CW"),
                ["RMK1"] = Encoding.ASCII.GetBytes(qso.Remarks1),
            };
            // An asterisk marks a deleted record and a space marks a live one.
            output.WriteByte(qso.Deleted ? (byte)'*' : (byte)' ');
            foreach (var (name, length) in Fields)
            {
                var field = Enumerable.Repeat((byte)' ', length).ToArray();
                if (values.TryGetValue(name, out var value))
                {
                    // Values longer than the field are cut to its width; shorter values keep the
                    // trailing spaces.
                    Array.Copy(value, field, Math.Min(length, value.Length));
                }

                output.Write(field, 0, length);
            }
        }

        File.WriteAllBytes(path, output.ToArray());
    }
}
