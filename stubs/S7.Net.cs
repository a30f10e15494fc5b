// Stand-in for S7netplus (namespace S7.Net), which is not served here. Only the members that the
// project calls. No PLC can be reached here, so this stand-in is the PLC too: Open loads its data
// blocks from "<ip>.plc" in the current directory, lines such as "DB300.16 41 B6 66 66" (block,
// byte offset, the bytes in hex as the PLC holds them). No such file is an unreachable PLC.
namespace S7.Net
{
    using System;
    using System.Collections.Generic;
    using System.IO;

    public enum DataType
    {
        DataBlock = 132
    }

    public enum CpuType
    {
        S71200 = 30
    }

    public class PlcException : Exception
    {
        public PlcException(string message)
            : base(message)
        {
        }
    }

    public class Plc
    {
        private readonly string mIp;

        private readonly Dictionary<(int, int), byte> mBytes = new Dictionary<(int, int), byte>();

        public Plc(CpuType cpu, string ip, short rack, short slot)
        {
            this.mIp = ip;
        }

        public bool IsConnected { get; private set; }

        public void Open()
        {
            string file = this.mIp + ".plc";
            if (!File.Exists(file))
            {
                throw new PlcException("No PLC answers at '" + this.mIp + "'");
            }
            this.mBytes.Clear();
            foreach (string line in File.ReadAllLines(file))
            {
                string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (words.Length > 0)
                {
                    string[] place = words[0].Substring(2).Split('.');
                    for (int i = 1; i < words.Length; i++)
                    {
                        this.mBytes[(int.Parse(place[0]), int.Parse(place[1]) + i - 1)] = Convert.ToByte(words[i], 16);
                    }
                }
            }
            this.IsConnected = true;
        }

        public void Close()
        {
            this.IsConnected = false;
        }

        public byte[] ReadBytes(DataType dataType, int db, int startByteAdr, int count)
        {
            var bytes = new byte[count];
            for (int i = 0; i < count; i++)
            {
                if (!this.IsConnected || dataType != DataType.DataBlock || !this.mBytes.TryGetValue((db, startByteAdr + i), out bytes[i]))
                {
                    throw new PlcException(string.Format("Cannot read {0} DB{1}.{2}", dataType, db, startByteAdr + i));
                }
            }
            return bytes;
        }
    }
}
