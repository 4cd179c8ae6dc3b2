using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Windows.Forms;
using TorsaTor;
using Xunit;

// The account jobs through the calls LoginForm, ForgotDialog, LicenseForm, AccountForm and the
// startup promo make, against the cloud stand-in. They share account.json, routers.json and the
// promo node, so they run in one collection.
[Collection("stubs")]
public class AccountTests
{
    const string Cloud = "http://127.0.0.1:9100";

    /// <summary>
    /// The address is "acc-" plus the first 10 hex characters of a new Guid, so repeated runs never
    /// hit the already-registered refusal.
    /// </summary>
    static string NewEmail() { return "acc-" + Guid.NewGuid().ToString("N").Substring(0, 10) + "@example.com"; }

    /// <summary>
    /// GET downloads the URL and ignores body. Any other verb uploads body with that method.
    /// </summary>
    static string Http(string method, string url, string body)
    {
        using (WebClient wc = new WebClient())
        {
            wc.Encoding = Encoding.UTF8;
            return method == "GET" ? wc.DownloadString(url) : wc.UploadString(url, method, body);
        }
    }

    // What LoginForm.AuthDone does after a sign-up: store the session, then seed the profile.
    static CloudAuth.Result SignedUp(string email)
    {
        // The password "secret123" is the one that later sign-ins in these tests use.
        CloudAuth.Result r = CloudAuth.SignUp(email, "secret123");
        Assert.True(r.Ok, r.Error);
        AccountStore.SaveSession(r, email);
        Assert.True(CloudDb.SeedUser(r.IdToken, r.LocalId, r.Email));
        return r;
    }

    [Fact]
    public void CreateAccountSeedsAPlainOneRouterProfileAndRefusesAUsedAddressOrShortPassword()
    {
        string email = NewEmail();
        CloudAuth.Result r = SignedUp(email);
        object user = Json.Get(Json.Get(Json.Get(Json.Parse(Http("GET", Cloud + "/__state", null)), "tree"), "users"), r.LocalId);
        Assert.Equal(email, Json.S(user, "email"));
        Assert.Equal("user", Json.S(user, "role"));
        // The default of 0 means a profile without maxRouters fails this check rather than passing
        // by accident.
        Assert.Equal(1, Json.I(user, "maxRouters", 0));

        Assert.Equal("This email is already registered", CloudAuth.SignUp(email, "other123").Error);
        // "abc" is 3 characters, below the 6-character minimum.
        Assert.Equal("Password too weak (min 6 characters)", CloudAuth.SignUp(NewEmail(), "abc").Error);
    }

    [Fact]
    public void SignInRefusesAWrongPasswordThenLandsLockedAndSignsInAgainByItself()
    {
        string email = NewEmail();
        SignedUp(email);
        // Clear drops the session saved by SignedUp, so the sign-ins below start from none.
        AccountStore.Clear();
        Assert.Equal("Wrong email or password", CloudAuth.SignIn(email, "wrong-pass").Error);

        CloudAuth.Result r = CloudAuth.SignIn(email, "secret123");
        Assert.True(r.Ok, r.Error);
        AccountStore.SaveSession(r, email);
        AccountStore.SavePassword("secret123");   // for the next start's form, never readable from the file
        Assert.Equal("secret123", AccountStore.Password());
        // The test fails if account.json holds the password as plain base64.
        Assert.DoesNotContain(Convert.ToBase64String(Encoding.UTF8.GetBytes("secret123")), System.IO.File.ReadAllText(
            System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TorsaTor", "account.json")));
        // LoginForm.EvaluateLicense: the profile is read, cached, and with no licence the
        // licence screen comes first.
        CloudDb.ProfileResult pr = CloudDb.ReadProfile(AccountStore.FreshToken(), r.LocalId);
        Assert.True(pr.Ok && !pr.Missing, pr.Error);
        AccountStore.SaveLicense(pr.LicenseKey, pr.LicenseExpiresAt, pr.MaxRouters, pr.Role, pr.BoundSN);
        // A freshly seeded profile has no licence key, so the stored licence reads as locked.
        Assert.True(AccountStore.LicenseLocked());

        // A later start (Program.Main, then LoginForm.AutoSignIn): the stored session is enough and
        // the profile read does not revoke it.
        Assert.True(AccountStore.IsSignedIn());
        // The uid now comes from the store rather than from r, as it would on a new start.
        CloudDb.ProfileResult again = CloudDb.ReadProfile(AccountStore.FreshToken(), AccountStore.Uid());
        Assert.True(again.Ok && !again.Missing, again.Error);
    }

    [Fact]
    public void ForgotPasswordSendsTheResetAndRefusesAnEmptyField()
    {
        string email = NewEmail();
        SignedUp(email);
        Assert.True(CloudAuth.SendReset(email).Ok);

        // ForgotDialog's own Send button with nothing typed stops before any request.
        using (ForgotDialog fd = new ForgotDialog(""))
        {
            // Show creates the controls and makes them visible, which the Visible check at the end
            // needs. Only the dialog's direct children are searched for the button and the error
            // label.
            fd.Show();
            foreach (Control c in fd.Controls) if (c is PrimaryButton) ((PrimaryButton)c).PerformClick();
            Label err = null;
            foreach (Control c in fd.Controls) if (c is Label && c.Text == "Enter your email first.") err = (Label)c;
            Assert.NotNull(err);
            Assert.True(err.Visible);
        }
    }

    [Fact]
    public void SendResetDoesNotTellAnUnknownAddressApart()
    {
        CloudAuth.Result r = CloudAuth.SendReset(NewEmail());
        // An unknown address gets the same Ok and empty error as a known one.
        Assert.True(r.Ok);
        Assert.Equal("", r.Error);
    }

    [Fact]
    public void ActivateIsRefusedAndTheLicenceStaysLocked()
    {
        CloudAuth.Result r = SignedUp(NewEmail());
        // The surrounding spaces are part of the input, and the key is refused anyway.
        CloudDb.LicenseResult lr = CloudDb.Activate(AccountStore.FreshToken(), " abcd-1234-efgh ");
        Assert.False(lr.Ok);
        Assert.Equal("Invalid license key", lr.Error);
        // What the account page does next: re-read the profile; nothing in it unlocks anything.
        CloudDb.ProfileResult pr = CloudDb.ReadProfile(AccountStore.FreshToken(), r.LocalId);
        AccountStore.SaveLicense(pr.LicenseKey, pr.LicenseExpiresAt, pr.MaxRouters, pr.Role, pr.BoundSN);
        // The profile after a refused activation carries no key, so the stored key stays empty.
        Assert.Equal("", AccountStore.LicenseKey());
        Assert.True(AccountStore.LicenseLocked());
    }

    [Fact]
    public void SyncRoutersFromCloudPullsTheStoredRouter()
    {
        SignedUp(NewEmail());
        RouterConfig rc = new RouterConfig();
        rc.Name = "Lab"; rc.Host = "127.0.0.1"; rc.Port = 8099; rc.User = "admin"; rc.Password = "secret";
        CloudDb.CreateRouterResult cr = CloudDb.CreateRouter(AccountStore.FreshToken(), rc, false);
        Assert.True(cr.Ok, cr.Error);
        // Emptying the local list means the one router found afterwards can only have come from
        // the cloud.
        RouterStore.Save(new List<RouterConfig>());

        Assert.Equal(1, RouterSync.Pull());
        List<RouterConfig> local = RouterStore.Load();
        Assert.Single(local);
        // The cloud-assigned Id and the non-default port survive the round trip.
        Assert.Equal(cr.Id, local[0].Id);
        Assert.Equal(8099, local[0].Port);
    }

    [Fact]
    public void AnExpiredIdTokenIsRefreshedAndStored()
    {
        CloudAuth.Result r = SignedUp(NewEmail());
        // ExpiresAt of 0 makes the stored token count as expired, so FreshToken must refresh it.
        // The new token must differ, be saved, and still be accepted by the profile read.
        r.ExpiresAt = 0;
        AccountStore.SaveSession(r, r.Email);
        string tok = AccountStore.FreshToken();
        Assert.NotEqual(r.IdToken, tok);
        Assert.Equal(tok, AccountStore.IdToken());
        Assert.True(CloudDb.ReadProfile(tok, r.LocalId).Ok);
    }

    [Fact]
    public void AnUnknownAddressSignsInWithTheSameMessageAndABadTokenReadsAsSignedOut()
    {
        Assert.Equal("Wrong email or password", CloudAuth.SignIn(NewEmail(), "secret123").Error);
        // LoginForm.IsAuthRevoked looks for these words to drop a session the cloud no longer takes.
        CloudDb.ProfileResult pr = CloudDb.ReadProfile("idt.not-a-token", "nobody");
        Assert.False(pr.Ok);
        Assert.Contains("sign in again", pr.Error);
    }

    [Fact]
    public void StartupPromoFetchesTheActiveAdsInKeyOrder()
    {
        CloudAuth.Result r = SignedUp(NewEmail());
        // Three ads are written: b2 is on, a1 has no active field, and c3 is off. The expected
        // result is a1 then b2, so a missing active counts as on, and key order wins over write
        // order.
        Http("PUT", Cloud + "/rtdb/promo.json?auth=" + r.IdToken,
            "{\"enabled\":true,\"ads\":{\"b2\":{\"title\":\"Second\",\"btnUrl\":\"http://127.0.0.1:9100/x\",\"active\":true},"
            + "\"a1\":{\"title\":\"First\",\"desc\":\"d\"},\"c3\":{\"title\":\"Off\",\"active\":false}}}");
        try
        {
            PromoConfig c = Promo.Fetch(5000);
            Assert.True(c.Enabled);
            List<PromoAd> ads = c.ActiveAds();
            Assert.Equal(2, ads.Count);
            Assert.Equal("First", ads[0].Title);
            Assert.Equal("Second", ads[1].Title);
            Assert.Equal("http://127.0.0.1:9100/x", ads[1].BtnUrl);
        }
        finally { Http("DELETE", Cloud + "/rtdb/promo.json?auth=" + r.IdToken, ""); }
        // With the node gone there is nothing to show.
        Assert.Null(Promo.Fetch(5000));
    }

    [Fact]
    public void ActiveAdsKeepsOnlyTheSwitchedOnSlidesAndAnEmptyImageIsNull()
    {
        PromoConfig c = new PromoConfig();
        c.Ads.Add(new PromoAd { Id = "a", Active = false });
        // An ad with Active left unset counts as switched on.
        c.Ads.Add(new PromoAd { Id = "b" });
        List<PromoAd> on = c.ActiveAds();
        Assert.Single(on);
        Assert.Equal("b", on[0].Id);
        // ActiveAds returns a separate list, so clearing it leaves both ads in c.Ads.
        on.Clear();
        Assert.Equal(2, c.Ads.Count);
        Assert.Null(Promo.LoadImage("", 1000));
    }
}
