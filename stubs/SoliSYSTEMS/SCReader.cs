// Stand-in for the SoliSYSTEMS SDK (SoliSYSTEMS.SCReader): a simulated cyberJack CT-API reader,
// with a WIC card and a SAM that stay inserted for the life of the process. Its display and
// keypad are the console: the display prints to standard output, keys are read from standard input.
using System;
using System.Collections.Generic;

namespace SoliSYSTEMS.SCReader
{
    public enum CTAPI_FUNCTIONAL_UNIT
    {
        PCSC_FUNCTIONAL_UNIT_SCS,   // the slot of the WIC card
        PCSC_FUNCTIONAL_UNIT_BCS    // the slot of the SAM
    }

    public interface ICard
    {
        void Disconnect();
    }

    /// <summary>A card in one of the reader's slots; the WIC card also holds its files and PIN.</summary>
    internal class SimulatedCard : ICard
    {
        internal const int PIN_TRIES = 3;

        internal bool Connected { get; set; }
        internal byte[] PAN { get; } = { 0x61, 0x03, 0x93, 0x00, 0x00, 0x00, 0x12, 0x34 };
        internal string MajorVersion { get; } = "1";
        internal string MinorVersion { get; } = "2";
        internal DateTime ReferenceDate { get; } = new DateTime(2000, 1, 1);
        internal Dictionary<string, Dictionary<string, object>> Files { get; } = new Dictionary<string, Dictionary<string, object>>();
        internal byte[] UserPin { get; set; }   // null until a PIN is assigned
        internal int PinTriesLeft { get; set; } = PIN_TRIES;

        public void Disconnect()
        {
            Connected = false;
        }
    }

    public sealed class CardTerminals : IDisposable
    {
        private List<CTApi_CardTerminal> _terminals;

        public static CardTerminals Instance { get; } = new CardTerminals();

        public List<CTApi_CardTerminal> ListCTAPI()
        {
            return _terminals ??= new List<CTApi_CardTerminal> { new CTApi_CardTerminal() };
        }

        public void Dispose()
        {
            _terminals?.ForEach(terminal => terminal.Dispose());
            _terminals = null;
        }
    }

    public class CTApi_CardTerminal : IDisposable
    {
        // the cards stay in their slots for the life of the process, whatever terminal object reaches them
        private static readonly Dictionary<CTAPI_FUNCTIONAL_UNIT, SimulatedCard> Slots = new Dictionary<CTAPI_FUNCTIONAL_UNIT, SimulatedCard>
        {
            { CTAPI_FUNCTIONAL_UNIT.PCSC_FUNCTIONAL_UNIT_SCS, new SimulatedCard() },
            { CTAPI_FUNCTIONAL_UNIT.PCSC_FUNCTIONAL_UNIT_BCS, new SimulatedCard() }
        };

        public SCMonitor Monitor { get; } = new SCMonitor();

        public bool CardIsPresent()
        {
            return Slots.ContainsKey(CTAPI_FUNCTIONAL_UNIT.PCSC_FUNCTIONAL_UNIT_SCS);
        }

        public bool WaitForCardPresent(uint timeoutMs, string prompt)
        {
            return CardIsPresent();   // no card moves here, so there is nothing to wait for
        }

        public ICard Connect(CTAPI_FUNCTIONAL_UNIT unit = CTAPI_FUNCTIONAL_UNIT.PCSC_FUNCTIONAL_UNIT_SCS)
        {
            SimulatedCard card = Slots[unit];
            card.Connected = true;
            return card;
        }

        public void Disconnect(CTAPI_FUNCTIONAL_UNIT unit)
        {
            Slots[unit].Disconnect();
        }

        public void Dispose()
        {
            Monitor.Cancel();
            foreach (SimulatedCard card in Slots.Values)
            {
                card.Disconnect();
            }
        }
    }

    public class CardStatusEventArgs : EventArgs
    {
    }

    /// <summary>Watches the card slot; no card is inserted or removed here, so it has nothing to report.</summary>
    public class SCMonitor
    {
#pragma warning disable CS0067 // nothing raises them
        public event EventHandler<CardStatusEventArgs> CardInserted;
        public event EventHandler<CardStatusEventArgs> CardRemoved;
#pragma warning restore CS0067

        public void Start()
        {
        }

        public void Cancel()
        {
        }
    }

    public class TerminalHelper
    {
        public enum KeyPad
        {
            PCSC_KEYPAD_0, PCSC_KEYPAD_1, PCSC_KEYPAD_2, PCSC_KEYPAD_3, PCSC_KEYPAD_4,
            PCSC_KEYPAD_5, PCSC_KEYPAD_6, PCSC_KEYPAD_7, PCSC_KEYPAD_8, PCSC_KEYPAD_9,
            PCSC_KEYPAD_ENTER, PCSC_KEYPAD_CLEAR, PCSC_KEYPAD_CANCEL
        }
    }

    public class CTApi_TerminalHelper : TerminalHelper
    {
        private const string DISPLAY_PREFIX = "[reader] ";

        public void WriteDisplay(CTApi_CardTerminal terminal, string text)
        {
            foreach (string line in text.Split('\n'))
            {
                Console.WriteLine(DISPLAY_PREFIX + line);
            }
        }

        public void ReleaseDisplay(CTApi_CardTerminal terminal)
        {
            // the console keeps what was printed; the reader's own idle screen is not simulated
        }

        /// <summary>Shows the prompt and reads one key: a digit, Enter for ENTER, 'c' for CLEAR, 'x' or the end of input for CANCEL.</summary>
        public KeyPad GetKey(CTApi_CardTerminal terminal, string prompt, uint timeoutMs)
        {
            WriteDisplay(terminal, prompt);
            while (true)
            {
                int typed = Console.In.Read();
                if (typed == -1 || typed == 'x')
                {
                    return KeyPad.PCSC_KEYPAD_CANCEL;
                }
                if (typed == '\n' || typed == '\r')   // Enter: a newline when piped, a carriage return at a terminal
                {
                    return KeyPad.PCSC_KEYPAD_ENTER;
                }
                if (typed == 'c')
                {
                    return KeyPad.PCSC_KEYPAD_CLEAR;
                }
                if (typed >= '0' && typed <= '9')
                {
                    return KeyPad.PCSC_KEYPAD_0 + (typed - '0');
                }
            }
        }
    }
}
