/*
 * License restriction that expires after a fixed local date and time, stored as a yyyy-MM-dd
 * HH:mm:ss attribute and checked against DateTime.Now.
 */
using System;
using System.Globalization;
using System.Xml.Serialization;

namespace QuasaRo.Core.License.Valnomex.RestrictionTypes
{
    public class ValidToRestriction : Restriction
	{
		DateTime _validTo;

		[XmlIgnore]
		public DateTime ValidTo
		{
			get { return _validTo; }
		}

		/// <summary>
		/// The date to restrict to format="yyyy-MM-dd HH:mm:ss"
		/// </summary>
		[XmlAttribute("validTo")]
		public string ValidToString
		{
			get { return ValidTo.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture); }
			// ParseExact throws FormatException on any other layout.
			set { _validTo = DateTime.ParseExact(value, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture); }
		}

		public override string Description
		{
			get { return "Permits usage until " + ValidToString; }
		}

		public override string SignData
		{
			get { return GetType().Name + ":" + ValidToString; }
		}

		public override int RequiredLicenseVersion
		{
			get { return 1; }
		}

		public ValidToRestriction()
		{
		}

		public ValidToRestriction(DateTime date)
		{
			// Sub-second parts are dropped so the value survives the seconds-precision string and
			// stays equal to one parsed back; the result's Kind is Unspecified.
			_validTo = new DateTime(date.Year, date.Month, date.Day, date.Hour, date.Minute, date.Second);
		}

		protected override void InternalValidate()
		{
			// Valid up to and including ValidTo; an instance never given a date holds
			// DateTime.MinValue and always throws.
			if (DateTime.Now > ValidTo)
				throw new ValidationException("This license has expired. Was valid until " + ValidTo.ToString("yyyy-MM-dd HH:mm:ss"));
		}

		public override bool Equals(object obj)
		{
			if (this == obj) return true;

			ValidToRestriction other = obj as ValidToRestriction;
			if (other == null) return false;

			return object.Equals(_validTo, other._validTo);
		}

		public override int GetHashCode()
		{
			return _validTo.GetHashCode();
		}
	}
}
