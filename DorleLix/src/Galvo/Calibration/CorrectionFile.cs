/*
 * Loads a binary correction file into a 65x65 grid of integer X/Y deltas, keeps the header and any
 * trailing bytes exactly as read, and writes them back around a replaced grid. Parse checks the
 * length and leading magic, decodes each node as two little-endian int32 values in row-major
 * order, then reads the scale from the header and rejects bad values. WithTable builds a new file
 * that shares the same header and trailer arrays but holds a cloned table. ToBytes checks every
 * node against the board limit before building any bytes, so Save writes nothing when a node is
 * out of range.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.Text;

namespace DorleLix.Modules.Galvo.Calibration;

// Tabela (65x65 nós) de correcao: deltas X/Y em bits, entre ±32767 (mais que
// isso overflow no compensador da placa).
public sealed class CorrectionTable
{
    public const int NodeCount = 65;
    public const int CenterNode = 32;
    /// <summary>
    /// 64 node intervals of 1024 bits span 65536 bits, the same figure FieldSizeMm divides by
    /// BitsPerMm.
    /// </summary>
    public const int NodePitchBits = 1024;
    public const int MaxAbsBits = 32767;

    /// <summary>
    /// Indexed [row, col]; the properties are get-only but the arrays stay writable, and
    /// CorrectionSolver adds deltas straight into them.
    /// </summary>
    public int[,] Dx { get; } = new int[NodeCount, NodeCount];
    public int[,] Dy { get; } = new int[NodeCount, NodeCount];

    public CorrectionTable Clone()
    {
        var copy = new CorrectionTable();
        // Array.Copy walks both 2D arrays in flattened row-major order, so all 4225 nodes are
        // copied in place.
        Array.Copy(Dx, copy.Dx, Dx.Length);
        Array.Copy(Dy, copy.Dy, Dy.Length);
        return copy;
    }

    // Falha antes de gravar se o nó sair do envelope que o hardware consome
    // sem overflow — melhor um erro claro que um compensador corrompido.
    internal void EnsureFitsBoard()
    {
        for (int r = 0; r < NodeCount; r++)
        {
            for (int c = 0; c < NodeCount; c++)
            {
                if (Math.Abs(Dx[r, c]) > MaxAbsBits || Math.Abs(Dy[r, c]) > MaxAbsBits)
                {
                    throw new InvalidOperationException(
                        $"Correção do nó ({r},{c}) passa do limite da placa (±{MaxAbsBits} bits).");
                }
            }
        }
    }
}

// Reader/writer do arquivo binário de correção: 36 B de cabeçalho (magic
// "JCZ_COR_2_1", escala double bits/mm no offset 28) + 65x65 pares int32
// (Dx, Dy) na ordem row-major + trailer preservado como veio.
public sealed class CorrectionFile
{
    public const int HeaderSize = 36;
    /// <summary>
    /// The 8-byte double at offset 28 ends at byte 36, which is exactly HeaderSize.
    /// </summary>
    private const int ScaleOffset = 16 + 2 + 10; // magic + 2 + vendor[10]

    private const int TableBytes = CorrectionTable.NodeCount * CorrectionTable.NodeCount * 8; // 33 800
    private static readonly byte[] Magic = Encoding.ASCII.GetBytes("JCZ_COR_2_1");

    /// <summary>
    /// The header and trailer arrays are never modified here, so files made by WithTable can share
    /// them.
    /// </summary>
    private readonly byte[] _header;
    private readonly byte[] _tail;

    private CorrectionFile(byte[] header, CorrectionTable table, byte[] tail)
    {
        _header = header;
        _tail = tail;
        Table = table;
        BitsPerMm = BinaryPrimitives.ReadDoubleLittleEndian(header.AsSpan(ScaleOffset));
    }

    public CorrectionTable Table { get; }

    public double BitsPerMm { get; }

    /// <summary>
    /// Example: BitsPerMm 655.36 gives 65536 / 655.36 = 100 mm.
    /// </summary>
    public double FieldSizeMm => 65536.0 / BitsPerMm;

    public static CorrectionFile Load(string path) => Parse(File.ReadAllBytes(path));

    public static CorrectionFile Parse(ReadOnlySpan<byte> data)
    {
        // The minimum length is 36 + 33800 = 33836 bytes; anything beyond that becomes the
        // trailer.
        if (data.Length < HeaderSize + TableBytes || !data.StartsWith(Magic))
        {
            throw new InvalidDataException(
                "Arquivo de correção não reconhecido: esperado cabeçalho JCZ_COR_2_1 com tabela 65x65.");
        }

        var table = new CorrectionTable();
        var body = data.Slice(HeaderSize, TableBytes);
        for (int r = 0; r < CorrectionTable.NodeCount; r++)
        {
            for (int c = 0; c < CorrectionTable.NodeCount; c++)
            {
                // Example: node (1, 2) starts at (1 * 65 + 2) * 8 = 536 bytes into the body, with
                // Dy 4 bytes later.
                int offset = (r * CorrectionTable.NodeCount + c) * 8;
                table.Dx[r, c] = BinaryPrimitives.ReadInt32LittleEndian(body.Slice(offset));
                table.Dy[r, c] = BinaryPrimitives.ReadInt32LittleEndian(body.Slice(offset + 4));
            }
        }

        // ToArray copies the slices, so the file keeps no reference to the caller's buffer; the
        // trailer may be empty.
        var file = new CorrectionFile(data[..HeaderSize].ToArray(), table, data[(HeaderSize + TableBytes)..].ToArray());
        // Written as !(x > 0) so that NaN is rejected as well as zero and negative values.
        if (!(file.BitsPerMm > 0) || double.IsInfinity(file.BitsPerMm))
        {
            throw new InvalidDataException("Arquivo de correção com escala (bits/mm) inválida.");
        }

        return file;
    }

    // Preserva o cabeçalho e o trailer originais; substitui só a tabela.
    public CorrectionFile WithTable(CorrectionTable table) => new(_header, table.Clone(), _tail);

    public byte[] ToBytes()
    {
        // This throws before any output is built, so a table with a node beyond ±32767 is never
        // serialized.
        Table.EnsureFitsBoard();
        var data = new byte[HeaderSize + TableBytes + _tail.Length];
        _header.CopyTo(data, 0);
        var body = data.AsSpan(HeaderSize, TableBytes);
        for (int r = 0; r < CorrectionTable.NodeCount; r++)
        {
            for (int c = 0; c < CorrectionTable.NodeCount; c++)
            {
                int offset = (r * CorrectionTable.NodeCount + c) * 8;
                BinaryPrimitives.WriteInt32LittleEndian(body.Slice(offset), Table.Dx[r, c]);
                BinaryPrimitives.WriteInt32LittleEndian(body.Slice(offset + 4), Table.Dy[r, c]);
            }
        }

        _tail.CopyTo(data, HeaderSize + TableBytes);
        return data;
    }

    public void Save(string path) => File.WriteAllBytes(path, ToBytes());
}
