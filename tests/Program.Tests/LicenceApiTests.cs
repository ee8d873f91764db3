/*
 * Runs LicensingManager, IxnotraManager, ArManager, UpdateManager and AppService against a
 * FakeServer acting as the licence and reader APIs. The server answers by path and by the key
 * query parameter. Only KEY gets encrypted key data, an accepted message and a Premium user type,
 * and only the password "secret" returns KEY. Wiring.Setup points the singletons at the server
 * before each test, so an ApiUrl changed by one test is overwritten for the next. Dispose also
 * turns offline mode off and deletes the temporary root.
 */
using System.Web;
using LicenseManager3.Logic;
using LicenseManager3.Logic.Entities;
using LicenseManager3.Services;
using Program.Tests.Support;
using Xunit;
using Reply = Program.Tests.Support.FakeServer.Reply;

namespace Program.Tests;

public class LicenceApiTests : IDisposable
{
    private const string KEY = "ABCD-EFGH-IJKL-MNOP";
    private readonly FakeServer _server;
    private readonly string _root;

    public LicenceApiTests()
    {
        // The encrypted-data endpoints answer KEY with three bytes in base64 and any other key
        // with 404. Any path not listed, IsPaid among them, gets 404.
        _server = new FakeServer(request => request.Path switch
        {
            "/LicenseManagerApi/EncryptedKeyData" or "/LicenseManagerApi/EncryptedAppKeyData" => request.Key == KEY
                ? Reply.Json(new { encryptedContent = Convert.ToBase64String(new byte[] { 1, 2, 3 }) })
                : Reply.Empty(404),
            "/LicenseManagerApi/Message" => request.Key == KEY ? Reply.Text("") : Reply.Empty(500),
            "/LicenseManagerApi/KeyByEmail" => HttpUtility.ParseQueryString(request.Body)["password"] == "secret" ? Reply.Text(KEY) : Reply.Empty(401),
            "/ReaderApi/UserType" => Reply.Text(request.Key == KEY ? "Premium" : "DomainAccess"),
            _ => Reply.Empty(404)
        });
        _root = Wiring.Setup(_server.Url);
    }

    [Fact]
    public async Task Activation_is_refused_by_the_licence_stand_in_and_reported()
    {
        // Although the encrypted-data endpoints answer, activation comes back as an error text
        // saying the licence server cannot be reached, not as an exception. That same text must
        // then be reported exactly once through the Message endpoint, together with the key.
        string error = await LicensingManager.Instance.Activate(KEY);

        Assert.Contains("licence server cannot be reached", error);
        var asked = _server.Requests.Select(it => (it.Path, it.Key)).ToList();
        Assert.Contains(("/LicenseManagerApi/EncryptedKeyData", KEY), asked);
        Assert.Contains(("/LicenseManagerApi/EncryptedAppKeyData", KEY), asked);
        var report = Assert.Single(_server.Requests, it => it.Path == "/LicenseManagerApi/Message");
        Assert.Equal(KEY, report.Key);
        Assert.Contains(error, report.Body);
    }

    [Fact]
    public async Task A_key_the_licence_api_does_not_know_still_reaches_the_licence_stand_in()
    {
        // This key gets 404 from the encrypted-data endpoint, yet the request is still made and
        // the same error text comes back.
        string error = await LicensingManager.Instance.Activate("READER-KEY");

        Assert.Contains("licence server cannot be reached", error);
        Assert.Contains(_server.Requests, it => it.Path == "/LicenseManagerApi/EncryptedKeyData" && it.Key == "READER-KEY");
    }

    [Fact]
    public async Task Activation_without_the_licence_server_is_a_connection_error()
    {
        // With the API moved to a port where nothing listens, the failure happens at connection
        // level and surfaces as ApiConnectionException instead of an error text.
        IxnotraManager.Instance.ApiUrl = FakeServer.Unreachable;

        await Assert.ThrowsAsync<ApiConnectionException>(() => LicensingManager.Instance.Activate(KEY));
    }

    [Fact]
    public async Task Sign_in_by_email_gives_the_key_only_for_the_right_password()
    {
        Assert.Equal(KEY, await IxnotraManager.Instance.GetKeyByEmailPassword("reader@example.org", "secret"));
        // The wrong password gets 401, which GetKeyByEmailPassword turns into an empty string. The
        // first recorded request is the right-password one, and its form body carries the email.
        Assert.Equal(string.Empty, await IxnotraManager.Instance.GetKeyByEmailPassword("reader@example.org", "wrong"));
        Assert.Equal("reader@example.org", HttpUtility.ParseQueryString(_server.Requests.First().Body)["email"]);

        IxnotraManager.Instance.ApiUrl = FakeServer.Unreachable;
        await Assert.ThrowsAsync<ApiConnectionException>(() => IxnotraManager.Instance.GetKeyByEmailPassword("reader@example.org", "secret"));
    }

    [Fact]
    public async Task Renewing_a_key_the_licence_api_does_not_know_follows_the_reader_account()
    {
        // IsPaid gets 404, then the user type endpoint answers Premium for KEY. From those answers
        // the renew info forbids prolongation and gives the payment URL.
        var info = await AppService.GetRenewAction(KEY);

        Assert.False(info.IsIxnotraProlongationAllowed);
        Assert.Equal("https://app.example/v2/Payment", info.RenewUrl);
        Assert.Contains(_server.Requests, it => it.Path == "/LicenseManagerApi/IsPaid" && it.Key == KEY);
        Assert.Contains(_server.Requests, it => it.Path == "/ReaderApi/UserType" && it.Key == KEY);
    }

    [Fact]
    public async Task Renewing_a_domain_access_account_gives_the_localized_message()
    {
        // With Hebrew selected, any key other than KEY gets the DomainAccess user type. That
        // yields an empty renew URL and the localized message for that account type.
        var localizer = new Localizer();
        localizer.Load("Translation.json");
        localizer.CurrentLanguage = "he";
        LicensingManager.Instance.Localizer = localizer;

        var info = await AppService.GetRenewAction("DOMAIN-KEY");

        Assert.Equal(string.Empty, info.RenewUrl);
        Assert.Equal(localizer["Voices:RenewMessage_DomainAccess"], info.RenewMessage);
        Assert.Contains("הארגון", info.RenewMessage);
    }

    [Fact]
    public async Task An_error_report_is_sent_only_when_the_server_accepts_it()
    {
        // The Message endpoint answers 200 with an empty body for KEY and 500 for any other key.
        // SendMessage reports which of the two it got as true or false.
        Assert.True(await IxnotraManager.Instance.SendMessage(KEY, "Unable to check the voice"));
        Assert.False(await IxnotraManager.Instance.SendMessage("UNKNOWN-KEY", "Unable to check the voice"));
    }

    [Fact]
    public async Task Offline_mode_makes_no_web_calls()
    {
        // Offline mode reaches IxnotraManager, ArManager and UpdateManager through the OfflineMode
        // property that Wiring sets to LicensingManager. Each call gives an empty, null or Unknown
        // result, and the server records no request.
        LicensingManager.Instance.OfflineActivationAllowed = true;

        Assert.False(await IxnotraManager.Instance.IsServerReachable());
        Assert.Empty(await IxnotraManager.Instance.GetVoices(KEY));
        Assert.Null(await IxnotraManager.Instance.IsPaidLicense(KEY));
        Assert.Equal(LicenseUserType.Unknown, await ArManager.Instance.GetUserType(KEY));
        Assert.Empty(await UpdateManager.Instance.GetNewVersions());
        Assert.Empty(_server.Requests);
    }

    public void Dispose()
    {
        _server.Dispose();
        // The singleton outlives this test, so offline mode is turned off again here.
        LicensingManager.Instance.OfflineActivationAllowed = false;
        Directory.Delete(_root, true);
    }
}
