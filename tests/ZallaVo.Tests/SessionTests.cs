// Tests of the session jobs of ZallaVo: Lib/CreateSession/Done, the credentials (registry, hash, validity),
// Login (sync, with progress, failures, cancel) and LoginWithAutodiscover with its domain-to-server map.
using System;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace ZallaVo.Tests;

/// <summary>
/// Each session here comes from Lib or from a fresh NewLib(). A fresh Lib is what makes a registry
/// round trip visible, since it cannot reuse state held in memory.
/// </summary>
public class CredentialsTests : MailboxTest
{
    public CredentialsTests() : base("Credentials") { }

    [Fact]
    public void Done_EndsEverySession()
    {
        // Two sessions from the same Lib, both logged in.
        Session first = LoggedSession(), second = LoggedSession();

        // One Done on the Lib is expected to end both sessions and clear their user name and
        // contacts folder.
        Lib.Done();

        foreach (Session session in new[] { first, second })
        {
            Assert.False(session.Logged);
            Assert.Equal(Session.ELoggedMode.None, session.LoggedMode);
            Assert.Null(session.Credentials.Username);
            Assert.Null(session.ContactsFolderID);
        }
    }

    [Fact]
    public void RegSave_ThenRegLoad_RestoresTheLoginOnANewSession()
    {
        Session session = Connect();
        session.Credentials.Domain = "CO;RP";  // the server ignores the domain; ';' is the field separator
        Assert.True(session.Login().OK);
        Assert.True(session.Credentials.RegSave(RegPath, "Login"));

        // A new Lib, so the loaded values can only come from the registry.
        Session loaded = NewLib().CreateSession();
        Assert.True(loaded.Credentials.RegLoad(RegPath, "Login"));

        Assert.Equal(Server.User, loaded.Credentials.Username);
        Assert.Equal(Server.Password, loaded.Credentials.Password);
        Assert.Equal("CO;RP", loaded.Credentials.Domain);
        Assert.Equal(Server.Url.ToString(), loaded.Credentials.Url);
        // A loaded login counts as RegLoaded, not Logged. It brings back the contacts folder id
        // and name without a new login.
        Assert.Equal(Session.ELoggedMode.RegLoaded, loaded.LoggedMode);
        Assert.Equal(session.ContactsFolderID, loaded.ContactsFolderID);
        Assert.Equal("Contacts", loaded.ContactsFolderDisplayName);
    }

    // Each value is written to the registry escaped and joined with ";;", and must come back as it was.
    [Theory]
    [InlineData("semi;colon")]
    [InlineData("back\\slash")]
    [InlineData("ends with a semicolon;")]
    public void RegSave_ThenRegLoad_KeepsSeparatorCharacters(string password)
    {
        // A trailing ';' placed next to the ";;" joiner would make three semicolons in a row. The
        // round trip must still give the password back unchanged.
        Session session = Connect(password: password);
        Assert.True(session.Credentials.RegSave(RegPath, "Special"));

        // The same Lib this time; only the registry entry links the two sessions.
        Session loaded = Lib.CreateSession();
        Assert.True(loaded.Credentials.RegLoad(RegPath, "Special"));

        Assert.Equal(password, loaded.Credentials.Password);
        Assert.Equal(Server.User, loaded.Credentials.Username);
    }

    [Fact]
    public void IsRegSaved_FollowsChanges_AndRegClear_MakesRegLoadFail()
    {
        Session session = LoggedSession();
        // Nothing has been saved under "Login" yet in this test.
        Assert.False(session.Credentials.IsRegSaved(RegPath, "Login"));
        Assert.True(session.Credentials.RegSave(RegPath, "Login"));
        Assert.True(session.Credentials.IsRegSaved(RegPath, "Login"));

        // Changing the password alone makes the saved entry count as not saved any more.
        session.Credentials.Password += "x";
        Assert.False(session.Credentials.IsRegSaved(RegPath, "Login"));

        Assert.True(session.Credentials.RegClear(RegPath, "Login"));
        Session loaded = Lib.CreateSession();
        // After RegClear, loading fails and the mode stays None.
        Assert.False(loaded.Credentials.RegLoad(RegPath, "Login"));
        Assert.Equal(Session.ELoggedMode.None, loaded.LoggedMode);
    }

    // The hash names the login: the case of an e-mail user name and of the domain do not count.
    [Theory]
    [InlineData("Jane.Doe@Example.com", "jane.doe@example.com", null, null, true)]
    [InlineData("Tester", "tester", null, null, false)]
    [InlineData("tester@localhost", "Tester@localhost", null, null, false)]  // no dotted domain: not an address
    [InlineData("tester", "tester", "corp", "CORP", true)]
    [InlineData("tester", "tester", "corp", "other", false)]
    public void GetHash_IgnoresCaseOfEmailUserNamesAndDomains(string user1, string user2, string domain1, string domain2, bool same)
    {
        // No passwords are set, so only the user name and domain can make the two hashes differ.
        Session a = Lib.CreateSession(), b = Lib.CreateSession();
        a.Credentials.Username = user1;
        a.Credentials.Domain = domain1;
        b.Credentials.Username = user2;
        b.Credentials.Domain = domain2;

        Assert.Equal(same, a.Credentials.GetHash() == b.Credentials.GetHash());
    }

    [Theory]
    [InlineData("tester", "pw", true)]
    [InlineData("tester", "", false)]
    [InlineData(null, "pw", false)]
    public void IsValid_NeedsUserNameAndPassword(string user, string password, bool valid)
    {
        // An empty password and a null user name each make the credentials invalid.
        Session session = Lib.CreateSession();
        session.Credentials.Username = user;
        session.Credentials.Password = password;

        Assert.Equal(valid, session.Credentials.IsValid);
    }
}

public class LoginTests : MailboxTest
{
    public LoginTests() : base("Login") { }

    [Fact]
    public void Login_Succeeds_WithTheContactsFolder()
    {
        Session session = Connect();

        Session.LoginResult result = session.Login();

        Assert.True(result.OK);
        // A successful login carries no HTTP response code.
        Assert.Null(result.peResponseCode);
        Assert.True(session.Logged);
        Assert.Equal(Session.ELoggedMode.Logged, session.LoggedMode);
        Assert.StartsWith("1.8.F", session.ContactsFolderID);  // Contacts under MsgFolderRoot
        Assert.Equal("Contacts", session.ContactsFolderDisplayName);

        session.Credentials.Username = "someone.else";  // the logged state belongs to the credentials
        Assert.False(session.Logged);
        Assert.Null(session.ContactsFolderID);
    }

    [Theory]
    [InlineData("wrong password", WebExceptionStatus.ProtocolError, HttpStatusCode.Unauthorized)]
    [InlineData("no server", WebExceptionStatus.ConnectFailure, null)]
    public void Login_Fails_WithTheReason(string failure, WebExceptionStatus status, HttpStatusCode? code)
    {
        // A wrong password reaches the server and gets 401 with ProtocolError. A stopped server
        // gives ConnectFailure and, with no response, no code.
        Session session = failure == "wrong password"
            ? Connect(password: "wrong")
            : Connect(url: StoppedServerUrl());

        Session.LoginResult result = session.Login();

        Assert.False(result.OK);
        Assert.Equal(status, result.peStatus);
        Assert.Equal(code, result.peResponseCode);
        Assert.Equal(Session.ELoggedMode.None, session.LoggedMode);
    }

    [Fact]
    public void Login_WithProgress_LogsIn()
    {
        Session session = Connect();

        // A Progress without a predicate lets the login run to the end.
        Session.LoginResult result = session.Login(new Progress());

        Assert.True(result.OK);
        Assert.Equal(Session.ELoggedMode.Logged, session.LoggedMode);
        Assert.StartsWith("1.8.F", session.ContactsFolderID);
    }

    // A server that accepts the connection and never answers: only the cancel ends the login.
    [Fact]
    public void Login_WithProgress_CancelAbortsAHangingLogin()
    {
        // Port 0 lets the OS pick a free port. The OS completes the connection in the backlog
        // while nothing ever reads or answers.
        var silent = new TcpListener(IPAddress.Loopback, 0);
        silent.Start();
        try
        {
            Session session = Connect(url: "http://127.0.0.1:" + ((IPEndPoint)silent.LocalEndpoint).Port + "/EWS/Exchange.asmx");

            // The predicate is true from the start. A cancelled login gives null rather than a
            // failed LoginResult.
            Session.LoginResult result = session.Login(new Progress(p => true));

            Assert.Null(result);
            Assert.False(session.Logged);
        }
        finally
        {
            // In finally, so the port is freed even when an assert fails.
            silent.Stop();
        }
    }

    // The URL of a server that has stopped: nothing listens on its port.
    private static string StoppedServerUrl()
    {
        // The server is disposed on leaving the using block. The URL it returns then names a port
        // with nothing listening.
        using (var server = new ExchangeServer.Server())
            return server.Url.ToString();
    }
}

public class AutodiscoverTests : MailboxTest
{
    public AutodiscoverTests() : base("Autodiscover") { }

    // The stand-in EWS client asks http://localhost:PORT/autodiscover/autodiscover.xml for this address.
    private string AddressWithPort => Server.User + "@localhost:" + Server.Port;

    /// <summary>
    /// The user name is the whole address. NotNull only rules out a cancelled login; whether the
    /// session is logged in is left to the caller.
    /// </summary>
    private Session Autodiscover(Lib lib, string address, string password = null)
    {
        Session session = lib.CreateSession();
        session.Credentials.Username = address;
        session.Credentials.Password = password ?? Server.Password;
        Session.LoginResult result = session.LoginWithAutodiscover(address, null);
        Assert.NotNull(result);
        return session;
    }

    [Fact]
    public void LoginWithAutodiscover_FindsTheServer_AndLogsIn()
    {
        Session session = Autodiscover(Lib, AddressWithPort);

        Assert.True(session.Logged);
        // The server URL was empty before; autodiscover fills it into the credentials.
        Assert.Equal(Server.Url.ToString(), session.Credentials.Url);
        Assert.StartsWith("1.8.F", session.ContactsFolderID);
    }

    // Once autodiscover has stopped working, only the stored domain map can find the server.
    [Fact]
    public void LoginWithAutodiscover_LaterSessions_UseTheStoredDomainMap()
    {
        Assert.True(Autodiscover(Lib, AddressWithPort).Logged);
        Server.AutodiscoverRedirectUrl = "http://localhost:1/nowhere";  // a redirect the library refuses

        Assert.True(Autodiscover(Lib, AddressWithPort).Logged);      // same Lib: the map in memory
        Assert.True(Autodiscover(NewLib(), AddressWithPort).Logged); // new Lib: the map from the registry

        // The product name selects the registry key under Software\braveBex (see the cleanup
        // below). So this Lib finds no domain map from the earlier logins.
        var other = new Lib(Product + "Other", "ZallaVo.Tests/1.0", "ZallaVo.Tests.vCard", null, null);
        try
        {
            Assert.False(Autodiscover(other, AddressWithPort).Logged);  // no map: autodiscover fails now
        }
        finally
        {
            other.Done();
            // With throwOnMissing false, the cleanup does not throw if the key was never written.
            Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(@"Software\braveBex\" + Product + "Other", false);
        }
    }

    [Theory]
    [InlineData("wrong password", HttpStatusCode.Unauthorized)]
    [InlineData("unknown address", null)]
    public void LoginWithAutodiscover_Fails_WithTheReason(string failure, HttpStatusCode? code)
    {
        Session session = Lib.CreateSession();
        session.Credentials.Username = Server.User;
        session.Credentials.Password = failure == "wrong password" ? "wrong" : Server.Password;
        // The unknown address names a user the server does not know. The user name in the
        // credentials stays the known one.
        string address = failure == "wrong password" ? AddressWithPort : "nobody@localhost:" + Server.Port;

        Session.LoginResult result = session.LoginWithAutodiscover(address, null);

        Assert.False(result.OK);
        Assert.Equal(code, result.peResponseCode);
        Assert.False(session.Logged);
        // A failed autodiscover leaves the URL empty rather than keeping the server it tried.
        Assert.Null(session.Credentials.Url);
    }
}
