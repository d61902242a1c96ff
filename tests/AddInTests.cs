/*
 * Exercises the ISDBMail add-in through the stub host. Each test writes mail values under the
 * add-in's registry key, launches a fresh MyAddIn and checks the page source and Application left
 * on the static Screen. The constructor wipes that key and sets the card id before every test, so
 * no test sees another's mail. Mails are UTF-16 XML with the body as hex bytes, and those under
 * the card's subkey are AES-encrypted with the IV up front. Delete tests queue the dialog's answer
 * on Console.In before calling DeleteMail.
 */
using ISDBMail;
using Microsoft.MediaCenter.Hosting;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Xunit;

public class AddInTests
{
    /// <summary>
    /// Key under HKLM holding one subkey per card id plus CommonMessage, each value being one
    /// stored mail.
    /// </summary>
    const string EmmMail = @"SOFTWARE\DorteRo\EmmMail";

    /// <summary>
    /// Fixed dates with a known order, so the expected list order is newest, newer, older.
    /// </summary>
    static readonly DateTime Older = new DateTime(2026, 3, 1, 9, 0, 0, DateTimeKind.Utc);
    static readonly DateTime Newer = new DateTime(2026, 5, 2, 9, 0, 0, DateTimeKind.Utc);
    static readonly DateTime Newest = new DateTime(2026, 7, 3, 9, 0, 0, DateTimeKind.Utc);

    // 日本 (kanji, G0), の (hiragana, GR), メール (katakana, SS3), a line break, then ESC ( J: alphanumerics in G0.
    static readonly byte[] MixedBody = new byte[] { 0x46, 0x7C, 0x4B, 0x5C, 0xCE, 0x1D, 0x61, 0x1D, 0x79, 0x1D, 0x6B, 0x0D, 0x1B, 0x28, 0x4A }
        .Concat(Encoding.ASCII.GetBytes("Test message 0123456789 abcdef")).ToArray();

    static AddInTests()
    {
        // Only Mono reads this variable; a new GUID folder per run gives the tests a registry
        // store of their own.
        Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Path.GetTempPath(), "isdbmail-tests-" + Guid.NewGuid()));
    }

    public AddInTests()
    {
        // xUnit builds a new instance per test, so this runs before each one; false keeps the
        // first delete from throwing when the key is absent.
        Registry.LocalMachine.DeleteSubKeyTree(EmmMail, false);
        // Only the 0123456789 subkey matches this card, which is why the OtherCard mail below is
        // expected to stay out of the list.
        Environment.SetEnvironmentVariable("BCAS_CARD_IDS", "0123456789");
    }

    static byte[] Alphanumeric(string text)
    {
        return new byte[] { 0x0E }.Concat(Encoding.ASCII.GetBytes(text)).ToArray(); // LS1: G1 alphanumerics
    }

    static byte[] Mail(DateTime date, byte[] body)
    {
        // The date is written as a UTC file time in decimal, and the body as uppercase hex without
        // dashes, e.g. {0x0E, 0x6F} gives "0E6F".
        return Encoding.Unicode.GetBytes("<mail><date>" + date.ToFileTimeUtc() + "</date><body>"
            + BitConverter.ToString(body).Replace("-", "") + "</body></mail>");
    }

    static byte[] Encrypt(byte[] clear)
    {
        using (Aes aes = Aes.Create())
        {
            // Aes defaults to CBC with PKCS7 padding, so the output is the 16-byte IV followed by
            // whole 16-byte blocks.
            aes.Key = new byte[16];
            aes.GenerateIV();
            return aes.IV.Concat(aes.CreateEncryptor().TransformFinalBlock(clear, 0, clear.Length)).ToArray();
        }
    }

    static void Store(string key, string value, byte[] data)
    {
        using (RegistryKey k = Registry.LocalMachine.CreateSubKey(EmmMail + "\\" + key))
            k.SetValue(value, data, RegistryValueKind.Binary);
    }

    static ISDBMail.Application Launch()
    {
        MyAddIn addIn = new MyAddIn();
        addIn.Initialize(new Dictionary<string, object>(), new Dictionary<string, object>());
        addIn.Launch(new AddInHost());
        // The Application comes from the properties handed to the page that is current after
        // Launch.
        return (ISDBMail.Application)Screen.Properties["Application"];
    }

    static ISDBMail.Application LaunchWithThreeMails()
    {
        // The card mail sits between the two common ones by date, so the list must merge both
        // subkeys and sort them.
        Store("CommonMessage", "Mail1", Mail(Older, Alphanumeric("older")));
        Store("0123456789", "Mail2", Encrypt(Mail(Newer, Alphanumeric("newer"))));
        Store("CommonMessage", "Mail3", Mail(Newest, Alphanumeric("newest")));
        return Launch();
    }

    static string[] Titles(ISDBMail.Application application)
    {
        return application.MailList.Cast<MailItem>().Select(m => m.Title).ToArray();
    }

    static void Answer(string button)
    {
        // One answer line only: the stub dialog reads until a button matches, so an unmatched
        // answer would end the input and throw.
        Console.SetIn(new StringReader(button + "\n"));
    }

    [Fact]
    public void LaunchWithoutEmmMailShowsEmptyMenu()
    {
        ISDBMail.Application application = Launch();

        Assert.Equal("resx://ISDBMail/ISDBMail.Resources/Menu", Screen.Source);
        Assert.IsType<HistoryOrientedPageSession>(Screen.Properties["Session"]);
        Assert.True(application.NoMail);
    }

    [Fact]
    public void LaunchListsGoodMailNewestFirstDecoded()
    {
        Store("CommonMessage", "Mixed", Mail(Older, MixedBody));
        Store("0123456789", "Card", Encrypt(Mail(Newest, Alphanumeric("for this card"))));
        Store("9999999999", "OtherCard", Encrypt(Mail(Newer, Alphanumeric("card in no tuner"))));
        // None of the entries from here on may be listed: 15 bytes is shorter than an IV, and 21
        // bytes is a 16-byte IV plus 5 bytes, which is not a whole block.
        Store("0123456789", "Empty", new byte[0]);
        Store("0123456789", "TooShort", new byte[15]);
        Store("0123456789", "NotDecryptable", new byte[21]);
        Store("0123456789", "NotMail", Encrypt(Encoding.Unicode.GetBytes("<note>x</note>")));
        Store("CommonMessage", "TooLong", Mail(Newer, Alphanumeric(new string('x', 5000))));

        ISDBMail.Application application = Launch();

        MailItem[] mails = application.MailList.Cast<MailItem>().ToArray();
        // Newest first, and the title is the body with its line break dropped, cut after 25
        // characters here (6 + 19).
        Assert.Equal(new[] { "for this card", "日本のメールTest message 012345" }, mails.Select(m => m.Title));
        // The 0x0D byte in MixedBody comes out as Environment.NewLine.
        Assert.Equal("日本のメール" + Environment.NewLine + "Test message 0123456789 abcdef", mails[1].Body);
        Assert.False(application.NoMail);
    }

    [Fact]
    public void MenuTextsComeFromResourcesWithProgramVersion()
    {
        ISDBMail.Application application = Launch();

        Assert.Equal(new[] { "B-CAS Mail", "Title", "Date", "Delete", "Cancel", "There is no mail." },
            new[] { application.MainTitleLabel, application.TitleLabel, application.DateLabel, application.DeleteLabel, application.CancelLabel, application.NoMailMessage });
        Assert.Equal("V" + typeof(MyAddIn).Assembly.GetCustomAttribute<AssemblyFileVersionAttribute>().Version, Information.ProgramVersion);
    }

    [Fact]
    public void SelectingMailShowsViewMail()
    {
        ISDBMail.Application application = LaunchWithThreeMails();
        MailItem mail = (MailItem)application.MailList[1];

        mail.Select();

        Assert.Equal("resx://ISDBMail/ISDBMail.Resources/ViewMail", Screen.Source);
        Assert.Equal("newer", application.SelectedTitle);
        Assert.Equal("newer", application.SelectedBody);
        // Date is formatted with the current culture's long date pattern.
        Assert.Equal(Newer.ToLongDateString(), mail.Date);
    }

    [Fact]
    public void DeleteAnsweredYesRemovesMailAndOpensNeighbour()
    {
        ISDBMail.Application application = LaunchWithThreeMails();
        ((MailItem)application.MailList[1]).Select();
        Answer("Yes");

        application.DeleteMail();

        // Answering Yes removes Mail2 from the registry itself, not only from the list.
        using (RegistryKey key = Registry.LocalMachine.OpenSubKey(EmmMail + @"\0123456789"))
            Assert.Empty(key.GetValueNames());
        Assert.Equal(new[] { "newest", "older" }, Titles(application));
        Assert.Equal("resx://ISDBMail/ISDBMail.Resources/ViewMail", Screen.Source);
        // After deleting index 1, the mail now at index 0 is opened.
        Assert.Equal("newest", application.SelectedTitle);
        ((HistoryOrientedPageSession)Screen.Properties["Session"]).BackPage();
        // A single BackPage reaches the menu, so the deleted mail's page is not left in the
        // history.
        Assert.Equal("resx://ISDBMail/ISDBMail.Resources/Menu", Screen.Source);
    }

    [Fact]
    public void DeleteAnsweredNoChangesNothing()
    {
        ISDBMail.Application application = LaunchWithThreeMails();
        ((MailItem)application.MailList[0]).Select();
        Answer("No");

        application.DeleteMail();

        Assert.Equal(new[] { "newest", "newer", "older" }, Titles(application));
        Assert.Equal("resx://ISDBMail/ISDBMail.Resources/ViewMail", Screen.Source);
        // A fresh launch rereads the registry, which still holds all three mails.
        Assert.Equal(3, Launch().MailList.Count);
    }

    [Fact]
    public void DeletingLastMailLeavesEmptyMenu()
    {
        Store("CommonMessage", "Mail1", Mail(Older, Alphanumeric("only")));
        ISDBMail.Application application = Launch();
        ((MailItem)application.MailList[0]).Select();
        // Lowercase works because the stub dialog matches button names ignoring case.
        Answer("yes");

        application.DeleteMail();

        Assert.Equal("resx://ISDBMail/ISDBMail.Resources/Menu", Screen.Source);
        Assert.True(application.NoMail);
        // Relaunching shows the registry value is gone, not just the list entry.
        Assert.True(Launch().NoMail);
    }

    [Fact]
    public void CancelReturnsToMenu()
    {
        ISDBMail.Application application = LaunchWithThreeMails();
        ((MailItem)application.MailList[2]).Select();

        ((HistoryOrientedPageSession)Screen.Properties["Session"]).BackPage();

        Assert.Equal("resx://ISDBMail/ISDBMail.Resources/Menu", Screen.Source);
        // Going back restores the menu's original properties, including the same Application
        // object.
        Assert.Same(application, Screen.Properties["Application"]);
    }
}
