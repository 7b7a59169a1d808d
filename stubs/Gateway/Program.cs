// Stand-in for the gateway device (not its firmware): a console program that answers the serial
// protocol of USB_Control (see README) on its standard input and output. It keeps the settings
// block and the request table that it is sent, and starts with plausible settings and two requests.
// No slaves exist behind it: register j of a request reads as its first register + j, a coil or
// discrete input j as the low bit of that, every request answers state 1 and connect 1, and the
// polled number steps through the table at each "ONLINE?". The pause between a count and the data
// that follows it is 250 ms, or the milliseconds given as the one argument. See README.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

static class Gateway
{
    static readonly Stream input = new BufferedStream(Console.OpenStandardInput());
    static readonly Stream output = Console.OpenStandardOutput();
    static readonly string[] COMMANDS = { "ONLINE?", "GET_SETTINGS", "GET_REQUESTS", "WRITE_SETTINGS", "WRITE_REQUESTS", "WATCHING_INPUT_REG", "WATCHING_OUTPUT_REG" };
    const string CLEAR = "CLEAR_REQUESTS";
    static int PAUSE_MS = 250;

    static byte[] settings = new byte[128];
    static List<byte[]> table = new List<byte[]> { Record(1, 3, 100, 4), Record(2, 1, 0, 20) };
    static int polled;

    static byte[] Record(byte adr, byte fc, int first, int count)
    {
        return new byte[] { adr, fc, (byte)first, (byte)(first >> 8), (byte)count, (byte)(count >> 8), 3, 0, 0xF4, 0x01, 0, 0, 0, 1, 0, 0 };
    }

    static void Put(int offset, uint value)
    {
        BitConverter.GetBytes(value).CopyTo(settings, offset);
    }

    static void Main(string[] args)
    {
        if (args.Length > 0)
            PAUSE_MS = int.Parse(args[0]);
        Put(0, 0xC0A8010A);                       // 192.168.1.10, first octet in byte 3
        Put(4, 0xFFFFFF00);                       // 255.255.255.0
        Put(8, 0xC0A80101);                       // 192.168.1.1
        Put(12, 9600);
        Put(16, 1);                               // stop bits
        Put(20, 1);                               // parity code
        Put(24, 100);                             // polling period, ms
        byte[] mac = { 0, 128, 225, 17, 34 };
        for (int i = 0; i < mac.Length; i++)
            Put(28 + 4 * i, mac[i]);
        Put(48, 1);                               // Modbus ID
        uint[] revision = { 1, 4, 0, 2 };
        for (int i = 0; i < revision.Length; i++)
            Put(52 + 4 * i, revision[i]);
        Encoding.ASCII.GetBytes("Modbus RTU-TCP Gateway 1" + "Gateway-STM32MP1-AP1" + "modbus123456").CopyTo(settings, 68);
        BitConverter.GetBytes(Crc16(settings, 124)).CopyTo(settings, 124);
        try
        {
            string text = "";
            while (true)
            {
                text += (char)ReadByte();
                // Commands come with no terminator, and none is the start of another.
                while (!COMMANDS.Any(c => c.StartsWith(text)))
                    text = text.Substring(1);
                if (COMMANDS.Contains(text))
                {
                    Answer(text);
                    text = "";
                }
            }
        }
        catch (EndOfStreamException)
        {
        }
    }

    static int ReadByte()
    {
        int b = input.ReadByte();
        return b >= 0 ? b : throw new EndOfStreamException();
    }

    static byte[] Read(int count)
    {
        byte[] data = new byte[count];
        input.ReadExactly(data);
        return data;
    }

    static void Write(params byte[] data)
    {
        output.Write(data);
        output.Flush();
    }

    static void Write(string text)
    {
        Write(Encoding.ASCII.GetBytes(text));
    }

    static void Answer(string command)
    {
        switch (command)
        {
            case "ONLINE?":
                polled = table.Count == 0 ? 0 : polled % table.Count + 1;
                byte state = (byte)(table.Count == 0 ? 0 : 1);
                Write(Encoding.ASCII.GetBytes("ONLINE").Concat(new byte[] { 0, (byte)polled, state, state }).ToArray());
                break;
            case "GET_SETTINGS":
                Write(settings);
                break;
            case "GET_REQUESTS":
                Write((byte)table.Count);
                Thread.Sleep(PAUSE_MS);
                Write(table.SelectMany(r => r).ToArray());
                break;
            case "WRITE_SETTINGS":
                Write("READY");
                byte[] block = Read(128);
                bool good = Crc16(block, 124) == BitConverter.ToUInt16(block, 124);
                if (good)
                    settings = block;
                Write(good ? "SETTINGS_RECORDED" : "SETTINGS_NOT_RECORDED");
                break;
            case "WRITE_REQUESTS":
                Write("READY");
                WriteRequests();
                break;
            case "WATCHING_INPUT_REG":
                Watch(new byte[] { 1, 2 }, new byte[] { 3, 4 });
                break;
            case "WATCHING_OUTPUT_REG":
                Watch(new byte[] { 5, 15 }, new byte[] { 6, 16 });
                break;
        }
    }

    /// <summary>Either CLEAR_REQUESTS, or a count byte and that many records; a count byte that
    /// happens to be 'C' is told apart by what follows it.</summary>
    static void WriteRequests()
    {
        List<byte> head = new List<byte> { (byte)ReadByte() };
        while (head.Count < CLEAR.Length && CLEAR.StartsWith(Encoding.ASCII.GetString(head.ToArray())))
            head.Add((byte)ReadByte());
        if (Encoding.ASCII.GetString(head.ToArray()) == CLEAR)
        {
            table.Clear();
            return;
        }
        int count = head[0];
        List<byte> data = head.Skip(1).ToList();
        List<byte[]> received = new List<byte[]>();
        for (int i = 0; i < count; i++)
        {
            if (data.Count < 16)
                data.AddRange(Read(16 - data.Count));
            received.Add(data.Take(16).ToArray());
            data.RemoveRange(0, 16);
            Write(i < count - 1 ? "READY" : "REQ_RECORDED");
        }
        table = received;
    }

    /// <summary>The word count, a pause, then the words of the requests of those function codes in
    /// table order: bits packed 16 to a word, low bit first, or one word a register.</summary>
    static void Watch(byte[] bitCodes, byte[] wordCodes)
    {
        List<ushort> words = new List<ushort>();
        foreach (byte[] r in table)
        {
            int first = r[2] + (r[3] << 8);
            int count = r[4] + (r[5] << 8);
            if (wordCodes.Contains(r[1]))
                words.AddRange(Enumerable.Range(first, count).Select(v => (ushort)v));
            if (bitCodes.Contains(r[1]))
                for (int w = 0; w < (count + 15) / 16; w++)
                    words.Add((ushort)Enumerable.Range(w * 16, Math.Min(16, count - w * 16)).Sum(j => ((first + j) & 1) << (j - w * 16)));
        }
        Write((byte)words.Count, (byte)(words.Count >> 8));
        if (words.Count == 0)
            return;
        Thread.Sleep(PAUSE_MS);
        Write(words.SelectMany(BitConverter.GetBytes).ToArray());
    }

    /// <summary>Modbus CRC-16: start 0xFFFF, reflected polynomial 0xA001.</summary>
    static ushort Crc16(byte[] data, int length)
    {
        ushort crc = 0xFFFF;
        for (int i = 0; i < length; i++)
        {
            crc ^= data[i];
            for (int j = 0; j < 8; j++)
                crc = (ushort)((crc & 1) != 0 ? (crc >> 1) ^ 0xA001 : crc >> 1);
        }
        return crc;
    }
}
