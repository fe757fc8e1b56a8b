// Stand-in for the SoliSYSTEMS SDK (SoliSYSTEMS.WICReader): the secure session with the simulated
// WIC card, its identity and its user PIN.
using System;
using System.Collections.Generic;
using System.Linq;
using SoliSYSTEMS.SAM;
using SoliSYSTEMS.SCReader;

namespace SoliSYSTEMS.WICReader
{
    public enum VerifySecretCodeResult
    {
        InvalidSecretCode,
        Blocked
    }

    public class WICVerifySecretCodeException : Exception
    {
        public VerifySecretCodeResult VerifyResult { get; }

        public WICVerifySecretCodeException(VerifySecretCodeResult verifyResult)
            : base(verifyResult == VerifySecretCodeResult.Blocked ? "The user PIN is blocked." : "The user PIN is wrong.")
        {
            VerifyResult = verifyResult;
        }
    }

    public class WicReader
    {
        private readonly SimulatedCard _card;
        private SAMAuthentication _session;

        public WicReader(ICard card)
        {
            _card = (SimulatedCard)card;
        }

        public byte[] PAN => _card.PAN;
        public string MajorVersion => _card.MajorVersion;
        public string MinorVersion => _card.MinorVersion;
        public DateTime ReferenceDate => _card.ReferenceDate;

        public void OpenSession(SAMAuthentication auth)
        {
            if (string.IsNullOrEmpty(auth.PIN) || auth.KeySlots.Count == 0)
            {
                throw new InvalidOperationException("The SAM refused the session: it needs its PIN and a key slot.");
            }
            auth.KeysProvider.Initialize();
            _session = auth;
        }

        public void CloseSession(bool disconnectSam)
        {
            if (_session != null)
            {
                _session.KeysProvider.Terminate();
                if (disconnectSam)
                {
                    _session.SAM.Disconnect();
                }
                _session = null;
            }
        }

        public void ResetUserSecretCode(byte[] pin)
        {
            CheckSession();
            _card.UserPin = pin.ToArray();
            _card.PinTriesLeft = SimulatedCard.PIN_TRIES;
        }

        public void VerifyUserPin(byte[] pin)
        {
            CheckSession();
            if (_card.PinTriesLeft == 0)
            {
                throw new WICVerifySecretCodeException(VerifySecretCodeResult.Blocked);
            }
            if (_card.UserPin == null || !_card.UserPin.SequenceEqual(pin))
            {
                _card.PinTriesLeft--;
                throw new WICVerifySecretCodeException(VerifySecretCodeResult.InvalidSecretCode);
            }
            _card.PinTriesLeft = SimulatedCard.PIN_TRIES;
        }

        internal Dictionary<string, object> Load(string key)
        {
            CheckSession();
            return _card.Files.TryGetValue(key, out Dictionary<string, object> fields)
                ? new Dictionary<string, object>(fields)
                : new Dictionary<string, object>();
        }

        internal void Store(string key, Dictionary<string, object> fields)
        {
            CheckSession();
            _card.Files[key] = new Dictionary<string, object>(fields);
        }

        private void CheckSession()
        {
            if (_session == null || !_card.Connected)
            {
                throw new InvalidOperationException("No secure session is open with the card.");
            }
        }
    }
}
