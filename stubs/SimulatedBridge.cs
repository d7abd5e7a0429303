// Stand-in for a bridge device and the reader module attached to it. The bridge answers its own
// commands (lines starting with '>') from its state; the reader answers the reader protocol of
// JaldeNor's AsReaderProtocol (every other line) from what it was sent and from the stand-in's tags
// and barcodes. Every answer is one chunk, sent a few milliseconds later.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;

namespace BluetoothStandIn
{
    internal sealed class SimulatedBridge
    {
        /// <summary>
        /// Request, reply prefix, and the state that answers it; a request starting with 'w' sets it.
        /// </summary>
        private static readonly string[,] Commands =
        {
            { "rE", "re", "battery" }, { "rV", "rv", "firmware" }, { "rH", "rh", "hardware" }, { "rS", "rs", "serial" },
            { "ry", "rY", "sleep" }, { "wy", "Wy", "sleep" }, { "rt", "rT", "autooff" }, { "wt", "Wt", "autooff" },
            { "rk", "rK", "calibrate" }, { "wk", "Wk", "calibrate" }
        };

        internal readonly Dictionary<string, string> State;
        private readonly Dictionary<string, string> readerSettings = new Dictionary<string, string>();
        private string received = "";
        private Action<byte[]> output;
        private Action lost;

        internal SimulatedBridge(Dictionary<string, string> state)
        {
            State = state;
        }

        internal string Name
        {
            get { return Value("name"); }
        }

        internal string Id
        {
            get { return (Value("type") == "BLE" ? "BluetoothLE#" : "Bluetooth#") + Name; }
        }

        internal int SerialServices
        {
            get
            {
                int services;
                return int.TryParse(Value("services"), out services) ? services : 2;
            }
        }

        internal string Value(string key)
        {
            string value;
            return State.TryGetValue(key, out value) ? value : "";
        }

        /// <summary>
        /// A selector is key=value words, as in the stand-in file; all of them must match.
        /// </summary>
        internal bool Matches(string selector)
        {
            return selector.Split(' ').Select(word => word.Split('='))
                .All(pair => string.Equals(Value(pair[0]), pair[1], StringComparison.OrdinalIgnoreCase));
        }

        internal void Connect(Action<byte[]> output, Action lost)
        {
            this.output = output;
            this.lost = lost;
        }

        internal void Disconnect()
        {
            output = null;
            lost = null;
        }

        internal void Lose()
        {
            Action link = lost;
            Disconnect();
            if (link != null)
            {
                StandIn.Post(link);
            }
        }

        internal void Send(string line)
        {
            byte[] chunk = Encoding.ASCII.GetBytes(line + "\r\n");
            StandIn.Post(() =>
            {
                Thread.Sleep(5);
                Action<byte[]> link = output;
                if (link != null)
                {
                    link(chunk);
                }
            });
        }

        internal void Receive(byte[] data)
        {
            string[] lines;
            lock (State)
            {
                lines = (received + Encoding.ASCII.GetString(data)).Split(new[] { "\r\n" }, StringSplitOptions.None);
                received = lines[lines.Length - 1];
            }
            foreach (string line in lines.Take(lines.Length - 1))
            {
                if (line.StartsWith(">"))
                {
                    AnswerBridgeCommand(line.Substring(1));
                }
                else if (Value("accessory") != "" && line.Length > 0)
                {
                    AnswerReader(line);
                }
            }
        }

        private void AnswerBridgeCommand(string command)
        {
            if (command == "dS")
            {
                Send(Value("accessory") == "" ? ">ds" : ">dS" + Value("accessory"));
                return;
            }
            for (int i = 0; i < Commands.GetLength(0); i++)
            {
                if (command.StartsWith(Commands[i, 0], StringComparison.Ordinal))
                {
                    if (command[0] == 'w')
                    {
                        State[Commands[i, 2]] = command.Substring(2);
                    }
                    Send(">" + Commands[i, 1] + Value(Commands[i, 2]));
                }
            }
        }

        /// <summary>
        /// A request is a head and an optional argument after a comma; its answer is "=head,answer".
        /// </summary>
        private void AnswerReader(string line)
        {
            string[] parts = line.Split(new[] { ',' }, 2);
            string head = parts[0];
            switch (head[0])
            {
                case 'G':
                    Send("=" + head + "," + Setting(head.Substring(1)));
                    break;
                case 'S':
                    readerSettings[head.Substring(1)] = parts.Length > 1 ? parts[1] : "";
                    Send("=" + head + ",0000");
                    break;
                case 'C':
                    Send("=" + head + ",0000");
                    RunCommand(head.Substring(1));
                    break;
                case 'M':
                    ReadMemory(head);
                    break;
                default:
                    // D scan mode, P access password, B bank, O offset, L length; none may be empty
                    readerSettings[head] = parts.Length > 1 ? parts[1] : "";
                    Send("=" + head + (Setting(head) == "" ? ",E200" : ",0000"));
                    break;
            }
        }

        private string Setting(string key)
        {
            string value;
            return readerSettings.TryGetValue(key, out value) ? value : "";
        }

        /// <summary>
        /// 66 inventory, 64 decode start (barcodes in barcode mode, else tags), 73 stop, 65 decode stop.
        /// An inventory stays running until stopped, unless continuous mode (property 63) is "0".
        /// </summary>
        private void RunCommand(string command)
        {
            if (command != "66" && command != "64" && command != "73" && command != "65")
            {
                return;
            }
            Send("a" + command + ",0000");
            if (command == "64" && Setting("D") == "1")
            {
                foreach (Dictionary<string, string> barcode in StandIn.Barcodes)
                {
                    Send("b" + barcode["type"] + "," + barcode["codeid"] + "," + Hex(Encoding.ASCII.GetBytes(barcode["data"])));
                }
                Send("a65,0000");
            }
            else if (command == "66" || command == "64")
            {
                foreach (Dictionary<string, string> tag in StandIn.Tags)
                {
                    Send("t" + tag["epc"]);
                }
                if (Setting("63") == "0")
                {
                    Send("a73,0000");
                }
            }
        }

        /// <summary>
        /// Reads the first tag in the field: bank 1 gives its EPC, any other bank its memory; offset
        /// and length count words of four hex digits.
        /// </summary>
        private void ReadMemory(string head)
        {
            Dictionary<string, string> tag = StandIn.Tags.FirstOrDefault();
            string code = "0000";
            string words = "";
            if (tag == null)
            {
                code = "F003";
            }
            else if (!string.Equals(tag.ContainsKey("password") ? tag["password"] : "00000000", Setting("P"), StringComparison.OrdinalIgnoreCase))
            {
                code = "F004";
            }
            else
            {
                words = Convert.ToInt32(Setting("B"), 16) == 1 ? tag["epc"] : tag["memory"];
                int offset = Convert.ToInt32(Setting("O"), 16) * 4;
                int length = Convert.ToInt32(Setting("L"), 16) * 4;
                if (offset + length > words.Length)
                {
                    code = "0003";
                }
                else
                {
                    words = words.Substring(offset, length);
                }
            }
            Send("=" + head + "," + code);
            if (code == "0000")
            {
                Send("w" + code + "," + tag["epc"] + "," + words);
            }
        }

        private static string Hex(byte[] bytes)
        {
            return BitConverter.ToString(bytes).Replace("-", "");
        }
    }
}
