/*
 * Loads broadcast mail messages from the registry for the Media Center add-in, exposes them as a
 * sorted data set for the Menu and ViewMail pages, and deletes the selected one. GoToMenu rebuilds
 * the list through LoadTVMail, which reads values under one subkey per card ID returned by
 * CppToCs.GetBcasCardIDs plus a CommonMessage subkey. Card-specific values are decrypted before
 * ParseMail reads them as UTF-16 XML, decodes the body through the native JIS8 converter and wraps
 * it in a MailItem. MailItem.Select calls back into SelectMail, which records the selection,
 * raises change notifications and navigates; DeleteMail then removes that selection from the
 * registry and from the list.
 */
using Microsoft.MediaCenter;
using Microsoft.MediaCenter.Hosting;
using Microsoft.MediaCenter.UI;
using Microsoft.Win32;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Xml;

namespace ISDBMail
{
    /// <summary>
    /// Page model handed to both pages; it holds the loaded mail, the current selection and the
    /// session used for navigation.
    /// </summary>
    public class Application : ModelItem
    {
        /// <summary> Singleton instance of this application. </summary>
        static Application singleApplicationInstance;

        /// <summary> The host of this Add-In. </summary>
        AddInHost host;

        /// <summary> The Page Session that holds this application. </summary>
        HistoryOrientedPageSession session;

        /// <summary>
        /// Registry root under HKLM, where each subkey is a card ID or CommonMessage and each
        /// binary value is one mail. DeleteMail opens it with CreateSubKey, so deleting needs write
        /// access while loading only reads.
        /// </summary>
        readonly string rKeyName = @"SOFTWARE\DorteRo\EmmMail";

        /// <summary>
        /// Mail shown on the ViewMail page; null until SelectMail receives an item, and set back to
        /// null when the last mail is deleted.
        /// </summary>
        MailItem selectedMail;

        /// <summary> A dataset containing the mail. </summary>
        ArrayListDataSet mailList;

        // 128 bit message key
        readonly byte[] rgbAES128Key = new byte[] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
                                                    0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };

        /// <summary>
        /// Replaced on each LoadTVMail; subkey names are compared with these using ==, an exact
        /// case-sensitive ordinal match.
        /// </summary>
        ArrayList cardIds = new ArrayList();

        /// <summary>
        /// Stored as given; the CurrentMailIndex getter adds one when reading it back.
        /// </summary>
        int _currentMailIndex;

        /// <summary>
        /// Builds a model with no session or host: MediaCenterEnvironment returns null, navigation
        /// is skipped and DeleteMail returns at once.
        /// </summary>
        public Application()
            : this(null, null)
        {
        }

        public Application(HistoryOrientedPageSession session, AddInHost host)
        {
            this.session = session;
            this.host = host;
            singleApplicationInstance = this;
        }

        public MediaCenterEnvironment MediaCenterEnvironment
        {
            get
            {
                if (this.host == null)
                {
                    return null;
                }
                return this.host.MediaCenterEnvironment;
            }
        }


        /// <summary>
        /// Reloads all mail before navigating, so each visit to the menu reflects the registry and
        /// card IDs at that moment. The page receives this instance and the session under the keys
        /// Application and Session.
        /// </summary>
        public void GoToMenu()
        {
            LoadTVMail();

            Dictionary<string, object> parameters = new Dictionary<string, object>();

            parameters["Application"] = this;
            parameters["Session"] = session;

            if (session != null)
                session.GoToPage("resx://ISDBMail/ISDBMail.Resources/Menu", parameters);
        }

        private void LoadTVMail()
        {
            // A fresh data set is created first, so mail from an earlier load is dropped even if
            // reading the registry fails below.
            mailList = new ArrayListDataSet();

            cardIds = CppToCs.GetBcasCardIDs();

            FirePropertyChanged("CardIds");

            // Any exception ends the load silently, keeping the mail added so far and skipping the
            // sort.
            try
            {
                using (RegistryKey EmmRootKey = Registry.LocalMachine.OpenSubKey(rKeyName))
                {
                    // Without the root key the list stays empty and NoMail becomes true.
                    if (EmmRootKey == null)
                        return;

                    string[] registryKeyStringArray = EmmRootKey.GetSubKeyNames();

                    foreach (string s in registryKeyStringArray)
                    {
                        bool bcasMatched = false;
                        bool decryptLevelFlag = true;

                        // CommonMessage, in any letter case, is read for every card without
                        // decryption. Any other subkey is read only when its name equals a card
                        // ID, and its values are decrypted.
                        if (string.Equals(s, "CommonMessage", StringComparison.OrdinalIgnoreCase))
                        {
                            bcasMatched = true;
                            decryptLevelFlag = false;
                        }
                        else
                        {
                            foreach (string cardid in cardIds)
                            {
                                if (s == cardid)
                                {
                                    bcasMatched = true;
                                    decryptLevelFlag = true;
                                    break;
                                }
                            }
                        }

                        if (bcasMatched)
                        {
                            using (RegistryKey EmmKey = EmmRootKey.OpenSubKey(s))
                            {
                                if (EmmKey == null)
                                    continue;

                                string[] valueStringArray = EmmKey.GetValueNames();

                                foreach (string v in valueStringArray)
                                {
                                    byte[] byteBuf = EmmKey.GetValue(v, null) as byte[];
                                    // Only non-empty binary values shorter than 10000 bytes are
                                    // parsed; values of other types come back as null from the
                                    // cast and are skipped.
                                    if (byteBuf != null && byteBuf.Length > 0 && byteBuf.Length < 10000)
                                    {
                                        byte[] decryptedBuffer;

                                        if (decryptLevelFlag)
                                        {
                                            decryptedBuffer = Decrypt(byteBuf, rgbAES128Key);
                                        }
                                        else
                                        {
                                            decryptedBuffer = byteBuf;
                                        }
                                        // Decrypt returns null for short or undecryptable data,
                                        // and such values are skipped without a message.
                                        if (decryptedBuffer != null)
                                        {
                                            ParseMail(decryptedBuffer, s, v);
                                        }
                                    }
                                }
                            }
                        }
                    }
                    // Under the default comparer, MailItem.CompareTo puts newer mail first.
                    mailList.Sort();
                }
            }
            catch (Exception)
            {
            }
        }

        // 128 bit decryption processing
        private static byte[] Decrypt(byte[] srcBuffer, byte[] Key)
        {
            // The value holds a 16-byte IV followed by Rijndael ciphertext with the default
            // 128-bit block, CBC mode and PKCS7 padding; a 48-byte value gives a 16-byte IV and 32
            // bytes of ciphertext. Anything shorter than the IV yields null.
            if (srcBuffer == null)
                return null;
            if (srcBuffer.Length < 16)
                return null;

            try
            {
                // get IV vector
                byte[] rgbIV = new byte[16];
                Array.Copy(srcBuffer, rgbIV, 16);

                // encryptedBuffer = bufferData - 16(rgbIV)
                byte[] encryptedBuffer = new byte[srcBuffer.Length - 16];
                Array.Copy(srcBuffer, 16, encryptedBuffer, 0, encryptedBuffer.Length);

                MemoryStream msSrc = new MemoryStream(encryptedBuffer);
                MemoryStream msDec = new MemoryStream();

                Rijndael rijndael = Rijndael.Create();
                CryptoStream cs = new CryptoStream(msSrc, rijndael.CreateDecryptor(Key, rgbIV), CryptoStreamMode.Read);

                // A wrong key or bad padding surfaces during Read and is caught here, so the
                // method falls through to return null; the finally block still closes all three
                // streams.
                try
                {
                    // Reads in 1024-byte chunks until the stream ends; padding is stripped on the
                    // last block, so the output is shorter than the ciphertext.
                    byte[] cleartext = new byte[1024];
                    int iRead;
                    while ((iRead = cs.Read(cleartext, 0, cleartext.Length)) > 0)
                    {
                        msDec.Write(cleartext, 0, iRead);
                    }

                    return msDec.ToArray();
                }
                catch (Exception)
                {
                }
                finally
                {
                    cs.Close();
                    msSrc.Close();
                    msDec.Close();
                }
            }
            catch (CryptographicException ex)
            {
                Debug.WriteLine("A Cryptographic error occurred: " + ex.Message);
            }
            catch (UnauthorizedAccessException ex)
            {
                Debug.WriteLine("A file error occurred: " + ex.Message);
            }
            return null;
        }

        private void ParseMail(byte[] byteBuf, string bcasStr, string mailStr)
        {
            try
            {
                if (byteBuf == null || byteBuf.Length == 0)
                    return;

                // Decodes little-endian UTF-16 by hand: bytes 0x41 0x00 become 'A'. An odd
                // trailing byte is dropped by the integer division.
                char[] chars = new char[byteBuf.Length / 2];
                for (int i = 0; i < chars.Length; ++i)
                    chars[i] = (char)(byteBuf[2 * i + 1] << 8 | byteBuf[2 * i]);

                string contents = new string(chars);

                XmlDocument xmlDoc = new XmlDocument();
                // With no resolver, LoadXml fetches no external DTDs or entities.
                xmlDoc.XmlResolver = null;
                xmlDoc.LoadXml(contents);

                // Expects a root element named mail with child elements date and body. A missing
                // child, a bad number or any decoding error throws, and the catch below drops just
                // this mail.
                XmlNode mailNode = xmlDoc.SelectSingleNode("/mail");
                if (mailNode != null)
                {
                    string dateString = mailNode["date"].InnerText;
                    string bodyString = mailNode["body"].InnerText;

                    // The date is a decimal Windows file time (100-nanosecond units since 1601
                    // UTC), which MailItem converts.
                    long ticks = long.Parse(dateString, CultureInfo.InvariantCulture);

                    string decodedBodyString;
                    bool decoded = DecodeJIS8(bodyString, out decodedBodyString);
                    if (decoded)
                    {
                        mailList.Add(new MailItem(this, bcasStr, mailStr, ticks, decodedBodyString));
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        // JIS8 decodes Japanese is used when characters
        private bool DecodeJIS8(string inputStr, out string outputStr)
        {
            // The body is hex text with two digits per byte: "1B24" gives bytes 0x1B and 0x24.
            // Pairs that are not valid hex and zero bytes are dropped, and an odd final digit is
            // ignored. The bytes go to the native converter, and the returned pointer is read as a
            // null-terminated UTF-16 string.
            outputStr = string.Empty;

            List<byte> temp = new List<byte>();

            for (int i = 0; i + 1 < inputStr.Length; i += 2)
            {
                string b = inputStr.Substring(i, 2);
                byte value = 0;
                if (byte.TryParse(b, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out value))
                {
                    if (value != 0)
                        temp.Add(value);
                }
            }

            byte[] strSrc = temp.ToArray();
            IntPtr strDes = IntPtr.Zero;

            CppToCs.JIS8toUnicode(
                strSrc,
                strSrc.Length,
                out strDes
            );

            // A zero pointer gives a null string, which makes MailItem's constructor throw inside
            // ParseMail's try, so that mail is skipped.
            outputStr = System.Runtime.InteropServices.Marshal.PtrToStringUni(strDes);
            return true;
        }

        /// <summary>
        /// Empty until a mail is selected; SelectMail raises the change notification for this and
        /// SelectedBody.
        /// </summary>
        public string SelectedTitle
        {
            get
            {
                if (selectedMail == null)
                    return string.Empty;
                return selectedMail.Title;
            }
        }

        public string SelectedBody
        {
            get
            {
                if (selectedMail == null)
                    return string.Empty;
                return selectedMail.Body;
            }
        }

        public bool NoMail
        {
            get
            {
                // mailList is null until LoadTVMail has run, so this requires GoToMenu to have
                // been called.
                return mailList.Count <= 0;
            }
        }

        public ArrayListDataSet MailList
        {
            get
            {
                return mailList;
            }
        }

        /// <summary>
        /// Called by MailItem.Select and by DeleteMail. Title and body notifications are raised
        /// first. A null mail raises NoMail and stays on the current page, while a real mail
        /// navigates to ViewMail with the same parameters as the menu.
        /// </summary>
        internal void SelectMail(MailItem mail)
        {
            this.selectedMail = mail;
            this.FirePropertyChanged("SelectedTitle");
            this.FirePropertyChanged("SelectedBody");

            if (mail == null)
            {
                this.FirePropertyChanged("NoMail");
                return;
            }

            Dictionary<string, object> parameters = new Dictionary<string, object>();

            parameters["Application"] = this;
            parameters["Session"] = session;

            if (session != null)
                session.GoToPage("resx://ISDBMail/ISDBMail.Resources/ViewMail", parameters);
        }

        /// <summary>
        /// Asks for confirmation in a modal dialog, then removes the selected mail's registry
        /// value, leaves the ViewMail page and selects a neighbouring mail. Returns without action
        /// when there is no session or host, and swallows every exception.
        /// </summary>
        public void DeleteMail()
        {
            try
            {
                if (session == null)
                    return;

                if (MediaCenterEnvironment == null)
                    return;

                int MessageBoxTimeout = 10000;//can use the default value if you like
                bool isModal = true; //change this to false if you like

                // The dialog offers No and Yes with 10000 as its timeout argument; any result
                // other than No counts as confirmation.
                DialogResult result = MediaCenterEnvironment.Dialog(Resources.DialogMessage, Resources.DialogCaption, new Object[] { DialogButtons.No, DialogButtons.Yes }, MessageBoxTimeout, isModal, null, dialogResult =>
                {
                    return;
                });

                if (result != DialogResult.No)
                {
                    // Contains guards against a selection left from an earlier load, since
                    // LoadTVMail creates new items.
                    if (selectedMail != null && mailList.Contains(selectedMail))
                    {
                        try
                        {
                            using (RegistryKey EmmRootKey = Registry.LocalMachine.CreateSubKey(rKeyName))
                            {
                                using (RegistryKey EmmKey = EmmRootKey.CreateSubKey(selectedMail.BcasStr))
                                {
                                    // Writing an empty value first makes sure the subkey and value
                                    // exist, so DeleteValue does not throw for a missing name.
                                    EmmKey.SetValue(selectedMail.MailStr, new byte[0]);
                                    EmmKey.DeleteValue(selectedMail.MailStr);
                                }
                            }

                            // BackPage runs before SelectMail, so the next selection opens a new
                            // ViewMail page from the menu.
                            session.BackPage();

                            for (int i = 0; i < mailList.Count; i++)
                            {
                                if (Object.ReferenceEquals(mailList[i], selectedMail))
                                {
                                    mailList.RemoveAt(i);

                                    // Select new mail
                                    if (mailList.Count > 0)
                                    {
                                        // Picks the previous item, or the new first item when the
                                        // first was deleted: deleting index 3 selects index 2, and
                                        // deleting index 0 selects the new index 0.
                                        SelectMail((MailItem)mailList[(i - 1) >= 0 ? (i - 1) : i]);
                                    }
                                    // No mail exist
                                    else
                                    {
                                        SelectMail(null);
                                    }
                                    break;
                                }
                            }

                            // The data set itself changed, so the list binding is refreshed after
                            // the selection.
                            FirePropertyChanged("MailList");
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        #region Label Definitions

        public string MainTitleLabel
        {
            get { return Resources.MainTitle; }
        }

        public string TitleLabel
        {
            get { return Resources.Title; }
        }

        public string DateLabel
        {
            get { return Resources.Date; }
        }

        public string DeleteLabel
        {
            get { return Resources.Delete; }
        }

        public string CancelLabel
        {
            get { return Resources.Cancel; }
        }

        public string NoMailMessage
        {
            get { return Resources.NoMailMessage; }
        }

        public string CardIds
        {
            get { return @""; }
        }


        /// <summary>
        /// Reads back one more than was stored: setting 4 reads 5. Negative values are ignored
        /// without a notification.
        /// </summary>
        public int CurrentMailIndex
        {
            get
            {
                return _currentMailIndex + 1;
            }
            set
            {
                if (value < 0)
                {
                    return;
                }

                _currentMailIndex = value;
                FirePropertyChanged("CurrentMailIndex");
            }
        }
        #endregion

    }

    /// <summary>
    /// One mail: the card subkey name, the value name and the body, with a date and a title derived
    /// in the constructor. Items compare by date, newer first.
    /// </summary>
    public sealed class MailItem : IComparable
    {
        readonly Application application;
        readonly string bcasStr;
        readonly string mailStr;
        readonly long ticks;
        readonly string title;
        readonly string body;

        /// <summary>Date this item was added.</summary>
        internal readonly DateTime date;

        public MailItem(Application application, string bcasStr, string mailStr, long ticks, string body)
        {
            this.application = application;
            this.bcasStr = bcasStr;
            this.mailStr = mailStr;
            this.ticks = ticks;
            this.body = body;
            // ticks is a UTC file time; negative or out-of-range values throw
            // ArgumentOutOfRangeException, which ParseMail catches.
            this.date = DateTime.FromFileTimeUtc(ticks);

            // The title strips Environment.NewLine sequences and keeps the first 25 characters: a
            // 40-character body gives a 25-character title, while a 10-character body is used
            // whole.
            string b = body.Replace(Environment.NewLine, string.Empty);
            if (!string.IsNullOrEmpty(b) && b.Length > 25)
            {
                title = b.Substring(0, 25);
            }
            else
            {
                title = b;
            }
        }

        public string Body
        {
            get { return body; }
        }

        public string Date
        {
            // Formatted with the current culture's long date pattern from the UTC value, without
            // converting to local time.
            get { return this.date.ToLongDateString(); }
        }


        public string Title
        {
            get { return title; }
        }

        /// <summary>
        /// Together with MailStr, names the registry subkey and value that DeleteMail removes.
        /// </summary>
        internal string BcasStr
        {
            get { return bcasStr; }
        }

        internal string MailStr
        {
            get { return mailStr; }
        }

        /// <summary>Allows the mail to be selected.</summary>
        public void Select()
        {
            application.SelectMail(this);
        }

        #region IComparable Members

        public int CompareTo(object obj)
        {
            // Returns the other item's date minus this one in whole seconds, so newer items sort
            // first; items less than a second apart compare equal.
            return (int)((MailItem)obj).date.Subtract(this.date).TotalSeconds;
        }

        #endregion
    }
}
