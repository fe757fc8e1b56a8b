// Stand-in for the SoliSYSTEMS SDK (SoliSYSTEMS.WICReader.WICFiles): the files of the simulated WIC card.
// Each file or record keeps a loaded copy of its fields; Read loads it from the card, Update writes it back,
// Erase blanks it on the card and ClearCache blanks the loaded copy. A blank field holds the card's empty
// value: an empty string, the card's reference date, zero, or "00"/"000" for a benefit's codes.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace SoliSYSTEMS.WICReader.WICFiles
{
    public abstract class WicRecord
    {
        private readonly WicReader _reader;
        private readonly string _key;
        private Dictionary<string, object> _fields = new Dictionary<string, object>();

        internal WicRecord(WicReader reader, string key)
        {
            _reader = reader;
            _key = key;
        }

        // the file's own fields, then its records
        internal virtual IEnumerable<WicRecord> Parts
        {
            get { yield return this; }
        }

        public void Read()
        {
            foreach (WicRecord part in Parts)
            {
                part._fields = _reader.Load(part._key);
            }
        }

        public void Update()
        {
            foreach (WicRecord part in Parts)
            {
                part.UpdateOwnFields();
            }
        }

        public void Erase()
        {
            foreach (WicRecord part in Parts)
            {
                _reader.Store(part._key, new Dictionary<string, object>());
            }
        }

        public void ClearCache()
        {
            foreach (WicRecord part in Parts)
            {
                part._fields = new Dictionary<string, object>();
            }
        }

        internal T Get<T>(T blank, [CallerMemberName] string name = null)
        {
            return Field(_fields, name, blank);
        }

        internal void Set(object value, [CallerMemberName] string name = null)
        {
            _fields[name] = value;
        }

        protected string Text([CallerMemberName] string name = null)
        {
            return Get(string.Empty, name);
        }

        protected DateTime Date([CallerMemberName] string name = null)
        {
            return Get(_reader.ReferenceDate, name);
        }

        protected T OnCard<T>(T blank, string name)
        {
            return Field(_reader.Load(_key), name, blank);
        }

        private static T Field<T>(Dictionary<string, object> fields, string name, T blank)
        {
            return fields.TryGetValue(name, out object value) ? (T)value : blank;
        }

        protected void UpdateOwnFields()
        {
            _reader.Store(_key, _fields);
        }
    }

    public abstract class WicFileRecord : WicRecord
    {
        public int RecordNumber { get; }

        internal WicFileRecord(WicReader reader, string fileName, int recordNumber) : base(reader, fileName + "/" + recordNumber)
        {
            RecordNumber = recordNumber;
        }
    }

    public abstract class WicFile<TRecord> : WicRecord, IEnumerable<TRecord> where TRecord : WicFileRecord
    {
        private readonly List<TRecord> _records;

        internal WicFile(WicReader reader, int recordCount, Func<int, TRecord> newRecord) : base(reader, typeof(TRecord).Name)
        {
            _records = Enumerable.Range(1, recordCount).Select(newRecord).ToList();
        }

        internal override IEnumerable<WicRecord> Parts => new WicRecord[] { this }.Concat(_records);

        public IEnumerator<TRecord> GetEnumerator()
        {
            return _records.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class HouseholdDemographics : WicRecord
    {
        public HouseholdDemographics(WicReader reader) : base(reader, nameof(HouseholdDemographics)) { }

        public ulong HouseholdID { get { return Get(0UL); } set { Set(value); } }
        public string FirstName { get { return Text(); } set { Set(value); } }
        public string LastName { get { return Text(); } set { Set(value); } }
        public string MiddleName { get { return Text(); } set { Set(value); } }
        public string Address1 { get { return Text(); } set { Set(value); } }
        public string Address2 { get { return Text(); } set { Set(value); } }
        public string City { get { return Text(); } set { Set(value); } }
        public string State { get { return Text(); } set { Set(value); } }
        public ulong ZipCode { get { return Get(0UL); } set { Set(value); } }
        public string MailingAddress { get { return Text(); } set { Set(value); } }
        public string MailingCity { get { return Text(); } set { Set(value); } }
        public ulong MailingZipCode { get { return Get(0UL); } set { Set(value); } }
        public DateTime IncomeDate { get { return Date(); } set { Set(value); } }
        public string LocalAgencyName { get { return Text(); } set { Set(value); } }
        public string LocalAgencyName2 { get { return Text(); } set { Set(value); } }
        public string LocalAgencyAddress1 { get { return Text(); } set { Set(value); } }
        public string LocalAgencyAddress2 { get { return Text(); } set { Set(value); } }
        public string LocalAgencyCity { get { return Text(); } set { Set(value); } }
        public string LocalAgencyState { get { return Text(); } set { Set(value); } }
        public ulong LocalAgencyZipCode { get { return Get(0UL); } set { Set(value); } }
        public ulong LocalAgencyPhone { get { return Get(0UL); } set { Set(value); } }
    }

    public class ClientDemographicsRecord : WicFileRecord
    {
        internal ClientDemographicsRecord(WicReader reader, int recordNumber) : base(reader, nameof(ClientDemographics), recordNumber) { }

        public ulong IDNumber { get { return Get(0UL); } set { Set(value); } }
        public string LastName { get { return Text(); } set { Set(value); } }
        public string FirstName { get { return Text(); } set { Set(value); } }
        public string MiddleName { get { return Text(); } set { Set(value); } }
        public DateTime DateOfBirth { get { return Date(); } set { Set(value); } }
        public string Gender { get { return Text(); } set { Set(value); } }
    }

    public class ClientDemographics : WicFile<ClientDemographicsRecord>
    {
        public ClientDemographics(WicReader reader) : base(reader, 8, number => new ClientDemographicsRecord(reader, number)) { }
    }

    public class ClientCertificationsRecord : WicFileRecord
    {
        internal ClientCertificationsRecord(WicReader reader, int recordNumber) : base(reader, nameof(ClientCertifications), recordNumber) { }

        public string NutritionRisk1 { get { return Text(); } set { Set(value); } }
        public string NutritionRisk2 { get { return Text(); } set { Set(value); } }
        public string NutritionRisk3 { get { return Text(); } set { Set(value); } }
        public string FoodPackage { get { return Text(); } set { Set(value); } }
        public DateTime RxExpirationDate { get { return Date(); } set { Set(value); } }
        public DateTime CertificationDate { get { return Date(); } set { Set(value); } }
        public DateTime CertificationExpirationDate { get { return Date(); } set { Set(value); } }
        public ushort Height { get { return Get((ushort)0); } set { Set(value); } }
        public ushort Weight { get { return Get((ushort)0); } set { Set(value); } }
        public ushort HCT { get { return Get((ushort)0); } set { Set(value); } }
        public ushort HGB { get { return Get((ushort)0); } set { Set(value); } }
        public DateTime MeasureDate { get { return Date(); } set { Set(value); } }
        public string Category { get { return Text(); } set { Set(value); } }
        public string PriorityCode { get { return Text(); } set { Set(value); } }
    }

    public class ClientCertifications : WicFile<ClientCertificationsRecord>
    {
        public ClientCertifications(WicReader reader) : base(reader, 8, number => new ClientCertificationsRecord(reader, number)) { }
    }

    public class ClientImmunizations : WicRecord
    {
        public ClientImmunizations(WicReader reader) : base(reader, nameof(ClientImmunizations)) { }
    }

    public class FoodPackageBenefit
    {
        private readonly FoodPackagesRecord _record;

        internal FoodPackageBenefit(FoodPackagesRecord record, int index)
        {
            _record = record;
            Index = index;
        }

        public int Index { get; }
        public string CategoryCode { get { return _record.Get("00", nameof(CategoryCode) + Index); } set { _record.Set(value, nameof(CategoryCode) + Index); } }
        public string SubcategoryCode { get { return _record.Get("000", nameof(SubcategoryCode) + Index); } set { _record.Set(value, nameof(SubcategoryCode) + Index); } }
        public decimal Units { get { return _record.Get(0M, nameof(Units) + Index); } set { _record.Set(value, nameof(Units) + Index); } }
        public string Code => CategoryCode + SubcategoryCode;
    }

    public class FoodPackagesRecord : WicFileRecord
    {
        internal FoodPackagesRecord(WicReader reader, int recordNumber) : base(reader, nameof(FoodPackages), recordNumber)
        {
            Benefits = Enumerable.Range(1, 40).Select(index => new FoodPackageBenefit(this, index)).ToList();
        }

        public DateTime IssuingDate { get { return Date(); } set { Set(value); } }
        public TimeSpan IssuingTime { get { return Get(TimeSpan.Zero); } set { Set(value); } }
        public uint IssuingSiteID { get { return Get(0U); } set { Set(value); } }
        public DateTime FirstRedeemDate { get { return Date(); } set { Set(value); } }
        public DateTime EndRedeemDate { get { return Date(); } set { Set(value); } }
        public IEnumerable<FoodPackageBenefit> Benefits { get; }
    }

    /// <summary>Four benefit periods, and record 5: the copy that data recovery restores from.</summary>
    public class FoodPackages : WicFile<FoodPackagesRecord>
    {
        private const string DATA_RECOVERY_FLAG = "DataRecoveryFlag";

        public FoodPackages(WicReader reader) : base(reader, 5, number => new FoodPackagesRecord(reader, number)) { }

        public bool DataRecoveryFlagChecked()
        {
            return OnCard(false, DATA_RECOVERY_FLAG);
        }

        public void UncheckDataRecoveryFlag(bool update)
        {
            Set(false, DATA_RECOVERY_FLAG);
            if (update)
            {
                UpdateOwnFields();
            }
        }
    }

    public class FoodPackageAccess : WicRecord
    {
        public FoodPackageAccess(WicReader reader) : base(reader, nameof(FoodPackageAccess)) { }

        public DateTime AuthorizationDate { get { return Date(); } set { Set(value); } }
        public DateTime HotCardDate { get { return Date(); } set { Set(value); } }
        public string HotCardReason { get { return Text(); } set { Set(value); } }
        public DateTime GrocerStatusDate { get { return Date(); } set { Set(value); } }
        public ushort GrocerStatusReason { get { return Get((ushort)0); } set { Set(value); } }
    }
}
