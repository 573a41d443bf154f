namespace PdfPecker.Rendering.Images;

/// <summary>
/// The MQ arithmetic decoder of JBIG2 (ITU T.88 Annex E) and JPEG 2000 (ITU T.800 Annex C).
/// A context is one byte: its probability state index shifted left by one, with the
/// more probable symbol in bit 0.
/// </summary>
internal sealed class MqDecoder
{
    /// <summary>Probability estimation: Qe, next index after an MPS, after an LPS, and whether an LPS switches the MPS.</summary>
    static readonly (ushort Qe, byte Nmps, byte Nlps, bool Switch)[] States =
    [
        (0x5601, 1, 1, true), (0x3401, 2, 6, false), (0x1801, 3, 9, false), (0x0AC1, 4, 12, false),
        (0x0521, 5, 29, false), (0x0221, 38, 33, false), (0x5601, 7, 6, true), (0x5401, 8, 14, false),
        (0x4801, 9, 14, false), (0x3801, 10, 14, false), (0x3001, 11, 17, false), (0x2401, 12, 18, false),
        (0x1C01, 13, 20, false), (0x1601, 29, 21, false), (0x5601, 15, 14, true), (0x5401, 16, 14, false),
        (0x5101, 17, 15, false), (0x4801, 18, 16, false), (0x3801, 19, 17, false), (0x3401, 20, 18, false),
        (0x3001, 21, 19, false), (0x2801, 22, 19, false), (0x2401, 23, 20, false), (0x2201, 24, 21, false),
        (0x1C01, 25, 22, false), (0x1801, 26, 23, false), (0x1601, 27, 24, false), (0x1401, 28, 25, false),
        (0x1201, 29, 26, false), (0x1101, 30, 27, false), (0x0AC1, 31, 28, false), (0x09C1, 32, 29, false),
        (0x08A1, 33, 30, false), (0x0521, 34, 31, false), (0x0441, 35, 32, false), (0x02A1, 36, 33, false),
        (0x0221, 37, 34, false), (0x0141, 38, 35, false), (0x0111, 39, 36, false), (0x0085, 40, 37, false),
        (0x0049, 41, 38, false), (0x0025, 42, 39, false), (0x0015, 43, 40, false), (0x0009, 44, 41, false),
        (0x0005, 45, 42, false), (0x0001, 45, 43, false), (0x5601, 46, 46, false),
    ];

    byte[] _data = [];
    int _position, _end;
    uint _c, _a;
    int _ct;

    /// <summary>Bytes read past the end of the data, where 0xFF is fed in.</summary>
    public int FillBytes { get; private set; }

    public MqDecoder() { }

    public MqDecoder(byte[] data, int start, int end) => Init(data, start, end);

    /// <summary>INITDEC: starts decoding the bytes from start up to end.</summary>
    public void Init(byte[] data, int start, int end)
    {
        _data = data;
        _position = start;
        _end = Math.Min(end, data.Length);
        FillBytes = 0;
        _c = (uint)Byte(_position) << 16;
        ByteIn();
        _c <<= 7;
        _ct -= 7;
        _a = 0x8000;
    }

    int Byte(int index)
    {
        if (index < _end && index >= 0) return _data[index];
        return 0xFF;
    }

    /// <summary>BYTEIN: a 0xFF followed by a byte above 0x8F is a marker, after which 1 bits are fed in.</summary>
    void ByteIn()
    {
        if (_position >= _end) FillBytes++;
        if (Byte(_position) == 0xFF)
        {
            if (Byte(_position + 1) > 0x8F)
            {
                _c += 0xFF00;
                _ct = 8;
            }
            else
            {
                _position++;
                _c += (uint)Byte(_position) << 9;
                _ct = 7;
            }
        }
        else
        {
            _position++;
            _c += (uint)Byte(_position) << 8;
            _ct = 8;
        }
    }

    /// <summary>DECODE: one decision in the given context, updating its state.</summary>
    public int Decode(byte[] cx, int context)
    {
        int state = cx[context] >> 1, mps = cx[context] & 1;
        var (qe, nmps, nlps, change) = States[state];
        int d;
        _a -= qe;
        if ((_c >> 16) < qe)
        {
            // LPS_EXCHANGE
            if (_a < qe)
            {
                d = mps;
                cx[context] = (byte)(nmps << 1 | mps);
            }
            else
            {
                d = 1 - mps;
                cx[context] = (byte)(nlps << 1 | (change ? 1 - mps : mps));
            }
            _a = qe;
            Renormalize();
        }
        else
        {
            _c -= (uint)qe << 16;
            if ((_a & 0x8000) != 0) return mps;
            // MPS_EXCHANGE
            if (_a < qe)
            {
                d = 1 - mps;
                cx[context] = (byte)(nlps << 1 | (change ? 1 - mps : mps));
            }
            else
            {
                d = mps;
                cx[context] = (byte)(nmps << 1 | mps);
            }
            Renormalize();
        }
        return d;
    }

    /// <summary>RENORMD.</summary>
    void Renormalize()
    {
        do
        {
            if (_ct == 0) ByteIn();
            _a <<= 1;
            _c <<= 1;
            _ct--;
        } while ((_a & 0x8000) == 0);
    }
}
