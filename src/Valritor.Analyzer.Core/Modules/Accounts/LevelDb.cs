using System.Text;
using Snappier;

namespace Valritor.Analyzer.Core.Modules.Accounts;

/// <summary>
/// Lettura minima di una tabella LevelDB (.ldb): i blocchi dati elencati dall'indice, decompressi
/// con Snappy quando serve, così che i record compressi si possano cercare come testo.
/// </summary>
internal static class LevelDb
{
    /// <summary>Numero magico in coda a ogni tabella, little-endian.</summary>
    private const ulong Magic = 0xdb4775248b80fb57;
    private const int FooterSize = 48;
    /// <summary>Tipo di compressione e CRC che seguono ogni blocco.</summary>
    private const int TrailerSize = 5;

    /// <summary>
    /// Testo Latin1 dei blocchi dati, uno per riga. Un file che non è una tabella dà una stringa
    /// vuota; un blocco illeggibile viene saltato.
    /// </summary>
    public static string DecompressedText(byte[] table)
    {
        var sb = new StringBuilder();
        if (table.Length < FooterSize || BitConverter.ToUInt64(table, table.Length - 8) != Magic) return "";
        int pos = table.Length - FooterSize;
        // Il footer porta prima l'handle del metaindex, poi quello dell'indice.
        Varint(table, ref pos); Varint(table, ref pos);
        var index = Block(table, (long)Varint(table, ref pos), (long)Varint(table, ref pos));
        if (index is null) return "";
        foreach (var handle in Values(index))
        {
            int p = 0;
            var data = Block(table, (long)Varint(handle, ref p), (long)Varint(handle, ref p));
            if (data is not null) sb.Append(Encoding.Latin1.GetString(data)).Append('\n');
        }
        return sb.ToString();
    }

    /// <summary>Contenuto del blocco all'offset dato, null se è fuori dal file o corrotto.</summary>
    private static byte[]? Block(byte[] table, long offset, long size)
    {
        if (offset < 0 || size < 0 || size > table.Length || offset + size + TrailerSize > table.Length) return null;
        var raw = table.AsSpan((int)offset, (int)size);
        try
        {
            // 0 = non compresso, 1 = Snappy.
            return table[offset + size] switch { 0 => raw.ToArray(), 1 => Snappy.DecompressToArray(raw), _ => null };
        }
        catch { return null; }
    }

    /// <summary>
    /// I valori delle voci di un blocco: ogni voce è condivisi, non condivisi, lunghezza del valore
    /// (varint), il resto della chiave e il valore; in coda gli offset di restart e il loro numero.
    /// </summary>
    private static IEnumerable<byte[]> Values(byte[] block)
    {
        if (block.Length < 4) yield break;
        long restarts = BitConverter.ToUInt32(block, block.Length - 4);
        int end = (int)Math.Max(0, block.Length - 4 - 4 * restarts);
        int pos = 0;
        while (pos < end)
        {
            Varint(block, ref pos);
            var keyLength = Varint(block, ref pos);
            var valueLength = Varint(block, ref pos);
            var room = (ulong)Math.Max(0, end - pos);
            if (keyLength > room || valueLength > room - keyLength) yield break;
            pos += (int)keyLength;
            yield return block[pos..(pos + (int)valueLength)];
            pos += (int)valueLength;
        }
    }

    private static ulong Varint(byte[] b, ref int pos)
    {
        ulong v = 0;
        for (int shift = 0; pos < b.Length && shift < 64; shift += 7)
        {
            var x = b[pos++];
            v |= (ulong)(x & 0x7f) << shift;
            if (x < 0x80) break;
        }
        return v;
    }
}
