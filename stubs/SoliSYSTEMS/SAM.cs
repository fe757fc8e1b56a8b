// Stand-in for the SoliSYSTEMS SDK (SoliSYSTEMS.SAM): the authentication that the simulated
// reader's SAM needs to open a secure session with the simulated WIC card.
using System.Collections.Generic;
using SoliSYSTEMS.SCReader;

namespace SoliSYSTEMS.SAM
{
    public interface ISecureMessageKeysProvider
    {
        byte[] KEnc { get; }
        byte[] KMac { get; }
        void Initialize();
        void Terminate();
    }

    public class SAMAuthentication
    {
        public class SAMKeySlot
        {
            public string BinNumber { get; }
            public byte SlotNumber { get; }
            public byte Version { get; }

            public SAMKeySlot(string binNumber, byte slotNumber, byte version)
            {
                BinNumber = binNumber;
                SlotNumber = slotNumber;
                Version = version;
            }
        }

        public List<SAMKeySlot> KeySlots { get; }
        public ISecureMessageKeysProvider KeysProvider { get; }
        public ICard SAM { get; }
        public string PIN { get; }

        public SAMAuthentication(List<SAMKeySlot> keySlots, ISecureMessageKeysProvider keysProvider, ICard sam, string pin)
        {
            KeySlots = keySlots;
            KeysProvider = keysProvider;
            SAM = sam;
            PIN = pin;
        }
    }
}
