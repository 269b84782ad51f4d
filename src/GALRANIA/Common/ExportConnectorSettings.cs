/*
 * Keeps one process-wide record of an export connector's activation state and options. The record
 * is loaded from a per-connector XML data file and checked against an activation code.
 * CreateInstance builds the shared object once and then refreshes it. Refresh reads the file's
 * stored code and options, then passes that code to the validating Load overload, which sets the
 * activated, expiring and expired flags and raises the static Activated or Expired events.
 * Instance must not be read before CreateInstance has run. Save writes the current values back in
 * the layout the parameterless Load reads, and CheckActivated is the repeated check for
 * time-limited codes.
 */
using System;
using System.Text;
using System.Xml;
using System.Security.Cryptography;
using System.IO;
using System.Windows.Forms;

namespace GALRANIA.Common
{
    class ExportConnectorSettings
    {
        /// <summary>
        /// Volatile so that the double-checked null test in CreateInstance sees a fully built
        /// object from other threads.
        /// </summary>
        private static volatile ExportConnectorSettings m_ExportSettings;
        private static readonly object NewInstanceLock = new object();
        private readonly string m_ConnectorStringId;
        private string m_ActivationCode;
        private string m_StartTime;
        private bool m_GenerateLog;
        private bool m_DeleteBySize;

        private string m_ExpressId;
        private bool m_Activated;
        private bool m_Expiring;
        private bool m_Expired;

        internal static event EventHandler Activated;
        internal static event EventHandler Expired;

        private ExportConnectorSettings(string stringId)
        {
            this.m_ConnectorStringId = stringId;
        }

        /// <summary>
        /// Later calls keep the first stringId and only refresh the existing object, so every call
        /// rereads the file and revalidates the stored code.
        /// </summary>
        internal static void CreateInstance(string stringId, string expressSerialNumber, string expressLicenseLevel)
        {
            if (ExportConnectorSettings.m_ExportSettings == null)
            {
                lock (ExportConnectorSettings.NewInstanceLock)
                {
                    if (ExportConnectorSettings.m_ExportSettings == null)
                    {
                        ExportConnectorSettings.m_ExportSettings = new ExportConnectorSettings(stringId);
                    }
                }
            }
            ExportConnectorSettings.m_ExportSettings.Refresh(expressSerialNumber, expressLicenseLevel);
        }

        /// <summary>
        /// Throws a plain Exception until CreateInstance has run at least once.
        /// </summary>
        internal static ExportConnectorSettings Instance
        {
            get
            {
                if (ExportConnectorSettings.m_ExportSettings == null)
                {
                    throw new Exception();
                }

                return ExportConnectorSettings.m_ExportSettings;
            }
        }

        internal bool IsActivated { get { return this.m_Activated; } }
        internal bool IsExpiring { get { return this.m_Expiring; } }
        internal bool IsExpired { get { return this.m_Expired; } }
        internal bool ExpressActivated { get { return (false == string.IsNullOrEmpty(this.m_ExpressId)); } }
        internal string ExpressId { get { return this.m_ExpressId; } }
        internal string ActivationCode { get { return this.m_ActivationCode; } }
        internal bool GenerateLog { get { return this.m_GenerateLog; } }
        internal bool DeleteBySize { get { return this.m_DeleteBySize; } }

        /// <summary>
        /// The code and all flags are cleared first and every failure is swallowed. A missing file,
        /// bad XML, or an invalid or expired code leaves IsActivated false instead of throwing to
        /// the caller. The file must be read before validation because the stored code is what gets
        /// validated.
        /// </summary>
        private void Refresh(string expressSerialNumber, string expressLicenseLevel)
        {
            this.m_ActivationCode = string.Empty;
            this.m_ExpressId = string.Empty;
            this.m_Activated = false;
            this.m_Expiring = false;
            this.m_Expired = false;

            try
            {
                this.Load();
                this.Load(this.m_ActivationCode, expressSerialNumber, expressLicenseLevel);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Any missing element or unparsable value stops reading without an error. Fields already
        /// read keep their values, and the rest stay at the defaults set below.
        /// </summary>
        private void Load()
        {
            this.m_ActivationCode = string.Empty;
            this.m_StartTime = string.Empty;
            this.m_GenerateLog = false;
            this.m_DeleteBySize = false;

            try
            {
                XmlDocument xDocument = new XmlDocument();
                // A null resolver stops the parser from fetching external DTDs or entities.
                xDocument.XmlResolver = null;
                string resourceName = Utilities.GetSpecialName(Utilities.SpecialName.ConnectorDataFileName, this.m_ConnectorStringId);
                xDocument.Load(resourceName);
                XmlNode docElemNode = xDocument.DocumentElement;
                XmlNode connElemNode = docElemNode.SelectSingleNode("ExportConnector");
                int version = Convert.ToInt32(connElemNode.SelectSingleNode("Version").InnerText);

                XmlNode settingsMemberRootNode = connElemNode.SelectSingleNode("Members");
                // Only version 1 is understood; any other version is thrown and swallowed, leaving
                // the defaults.
                switch (version)
                {
                    // Case to set data
                    case 1:
                        this.m_ActivationCode = settingsMemberRootNode.SelectSingleNode("ActivationCode").InnerText;
                        this.m_StartTime = settingsMemberRootNode.SelectSingleNode("StartTime").InnerText;
            
                        this.m_GenerateLog = Convert.ToBoolean(settingsMemberRootNode.SelectSingleNode("GenerateLog").InnerText);
                        this.m_DeleteBySize = Convert.ToBoolean(settingsMemberRootNode.SelectSingleNode("DeleteBySize").InnerText);

                        break;
                    default:
                        throw new Exception();
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Also usable directly to activate a new code. On success the code is stored in
        /// m_ActivationCode, ready for Save. On failure it throws, and m_ActivationCode keeps its
        /// previous value.
        /// </summary>
        internal void Load(string dataId, string expressSerialNumber, string expressLicenseLevel)
        {
            this.m_Activated = false;
            this.m_Expiring = false;
            this.m_Expired = false;

            this.m_ExpressId = Utilities.ExpressId(expressSerialNumber, expressLicenseLevel);

            string data = Utilities.Format(dataId);
            // The formatted code must be exactly 41 characters; the last four, at offsets 37 to
            // 40, hold the key.
            if (41 != data.Length)
            {
                throw new Exception("Invalid activation code.");
            }

            // Two hex pairs become two bytes, joined into a 16-bit key in the host's byte order.
            // This is the same order BitConverter.GetBytes uses when the expected code is rebuilt
            // below.
            ushort expireKey = BitConverter.ToUInt16(new byte[] { byte.Parse(data.Substring(37, 2), System.Globalization.NumberStyles.HexNumber), byte.Parse(data.Substring(39, 2), System.Globalization.NumberStyles.HexNumber) }, 0);
            // The expected code is an MD5 hash, over UTF-16 bytes, of the five-digit key, the
            // express id and the connector id with " New" appended, followed by the key bytes. It
            // is formatted the same way as the input so the two strings can be compared directly.
            string buff = string.Format("{0:D5}{1}{2}2", expireKey, this.m_ExpressId, (this.m_ConnectorStringId + " New"));
            byte[] temp = new MD5CryptoServiceProvider().ComputeHash(UnicodeEncoding.Unicode.GetBytes(buff));
            if ((0 != string.Compare(data, Utilities.Format((BitConverter.ToString(temp) + BitConverter.ToString(BitConverter.GetBytes(expireKey))).Substring(1)))))
            {
                // Second accepted form: the same hash without the " New" suffix. The code is
                // rejected only if both forms differ.
                buff = string.Format("{0:D5}{1}{2}2", expireKey, this.m_ExpressId, this.m_ConnectorStringId);
                temp = new MD5CryptoServiceProvider().ComputeHash(UnicodeEncoding.Unicode.GetBytes(buff));
                if ((0 != string.Compare(data, Utilities.Format((BitConverter.ToString(temp) + BitConverter.ToString(BitConverter.GetBytes(expireKey))).Substring(1)))))
                {
                    throw new Exception("Invalid activation code.");
                }
            }

            // A key of 45678 means the code never expires; any other key encodes an end date.
            this.m_Expiring = (45678 != expireKey);
            if (this.m_Expiring)
            {
                // The key's last two decimal digits are added to 2000 to give the year. The
                // remaining leading digits are the day of that year counted from 1, so leading
                // digits of 1 give the year's first day.
                DateTime date = new DateTime(2000 + (int)expireKey % 100, 1, 1).AddDays((int)expireKey / 100 - 1);
                // The code counts as expired from midnight at the start of that day. Handlers of
                // Expired run before the exception reaches the caller.
                if (DateTime.Now >= date)
                {
                    this.m_Expired = true;
                    if (ExportConnectorSettings.Expired != null)
                    {
                        ExportConnectorSettings.Expired(this, new EventArgs());
                    }
                    throw new Exception("This Activation Code has expired.");
                }
            }

            // Update current member
            this.m_ActivationCode = data;
            this.m_Activated = true;
            if (ExportConnectorSettings.Activated != null)
            {
                ExportConnectorSettings.Activated(this, new EventArgs());
            }
        }

        /// <summary>
        /// bool.ToString writes True or False, which Convert.ToBoolean reads back. The Connector
        /// element is written but never read by Load.
        /// </summary>
        internal void Save()
        {
            XmlDocument xDocument = new XmlDocument();
            xDocument.AppendChild(xDocument.CreateXmlDeclaration("1.0", "utf-8", null));
            XmlNode docElemNode = xDocument.AppendChild(xDocument.CreateElement("SerializedRoot"));
            
            XmlNode expConnNode = docElemNode.AppendChild(xDocument.CreateElement("ExportConnector"));
            expConnNode.AppendChild(xDocument.CreateElement("Version")).InnerText = "1";

            XmlNode memberNode = expConnNode.AppendChild(xDocument.CreateElement("Members"));
            memberNode.AppendChild(xDocument.CreateElement("Connector")).InnerText = this.m_ConnectorStringId;
            memberNode.AppendChild(xDocument.CreateElement("ActivationCode")).InnerText = this.m_ActivationCode;
            memberNode.AppendChild(xDocument.CreateElement("StartTime")).InnerText = this.m_StartTime;
            memberNode.AppendChild(xDocument.CreateElement("GenerateLog")).InnerText = this.m_GenerateLog.ToString();
            memberNode.AppendChild(xDocument.CreateElement("DeleteBySize")).InnerText = this.m_DeleteBySize.ToString();

            xDocument.Save(Utilities.GetSpecialName(Utilities.SpecialName.ConnectorDataFileName, this.m_ConnectorStringId));
        }

        /// <summary>
        /// Acts only on time-limited codes. It compares the data file's last write time with the
        /// clock, then rewrites the file unchanged so that its write time becomes now.
        /// </summary>
        internal bool CheckActivated()
        {
            if (this.IsExpiring)
            {
                string dataFilePath = Utilities.GetSpecialName(Utilities.SpecialName.ConnectorDataFileName, this.m_ConnectorStringId);
                FileInfo fInfo = new FileInfo(dataFilePath);
                // Allows one minute of slack. A write time further ahead than that means the clock
                // now reads earlier than it did at the last check.
                if (DateTime.Now + new TimeSpan(0, 1, 0) < fInfo.LastWriteTime)
                {
                    throw new Exception("Time trial license error. Please contact info@vendor.example.");
                }

                XmlDocument dstDoc = new XmlDocument();
                dstDoc.XmlResolver = null;
                dstDoc.Load(dataFilePath);
                dstDoc.Save(dataFilePath);
            }

            // Validity itself is not rechecked here; the flag returned is the one set by the last
            // Refresh or Load.
            return this.IsActivated;
        }
    }
}
