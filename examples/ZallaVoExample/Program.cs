// Console example of a host program for ZallaVo: what a vCard program does with the library's public API.
using System;
using System.Collections.Generic;
using System.IO;
using ZallaVo;

/// <summary>
/// Prints each progress report to the console and never requests cancellation.
/// </summary>
class Progress : ICardEwsProgress
{
    public bool IsCardEwsCancelled() { return false; }

    public void OnCardEwsProgress(int iContact, int cContacts, int cSuccess, int cSkipped, int cErrors)
    {
        Console.WriteLine("progress {0}/{1}: ok {2}, skipped {3}, errors {4}", iContact, cContacts, cSuccess, cSkipped, cErrors);
    }
}

static class Program
{
    /// <summary>
    /// All commands share this registry path and value name: login and autodiscover save
    /// credentials there, the other commands load them and logout clears them.
    /// </summary>
    const string RegPath = @"Software\ZallaVoExample", RegName = "Credentials";

    static int Main(string[] args)
    {
        // No arguments prints usage and returns 2, which is distinct from 1 for a failed command
        // and 0 for success.
        if (args.Length == 0)
        {
            Console.WriteLine("usage: login URL USER PASSWORD [DOMAIN] | autodiscover ADDRESS PASSWORD | pick [multi]\n"
                + "       | count FOLDERID | export FOLDERID FILE [max] | import FOLDERID FILE [duplicate method] [max] | logout");
            return 2;
        }
        var lib = new Lib("ZallaVoExample", "ZallaVoExample/1.0", "ZallaVoExample.vCard", null, null);
        try
        {
            return Run(lib.CreateSession(), args) ? 0 : 1;
        }
        finally
        {
            // Done sits in finally so the library is shut down even when Run throws, as int.Parse
            // or File.ReadAllBytes can on bad input.
            lib.Done();
        }
    }

    static bool Run(Session session, string[] args)
    {
        SessionCredentials creds = session.Credentials;
        var progress = new Progress();
        int cOK, cSkipped, cSkippedDups, cErrors;
        HResult hr;

        // login, autodiscover and logout run before saved credentials are loaded, since they
        // create or remove them.
        switch (args[0])
        {
            case "login":
                creds.ManualUrl = args[1];
                creds.Username = args[2];
                creds.Password = args[3];
                // A missing domain argument sets Domain to null.
                creds.Domain = args.Length > 4 ? args[4] : null;
                return Logged(session, session.Login(progress));
            case "autodiscover":
                creds.Username = args[1];
                creds.Password = args[2];
                return Logged(session, session.LoginWithAutodiscover(args[1], progress));
            case "logout":
                // Logout only clears the saved value, and its result becomes the exit status.
                return creds.RegClear(RegPath, RegName);
        }

        // Every other command needs the credentials that a successful login saved.
        if (!creds.RegLoad(RegPath, RegName))
        {
            Console.WriteLine("not logged in: run login or autodiscover first");
            return false;
        }
        Console.WriteLine("LoggedMode: {0}", session.LoggedMode);
        // cMax stays 0 unless a max argument is given.
        int cMax = 0;
        switch (args[0])
        {
            case "pick":
                var eFlags = EPickFolderFlags.AllowContacts | EPickFolderFlags.RestrictContacts | EPickFolderFlags.ShowNewButton | EPickFolderFlags.ShowRefreshButton;
                List<string> lstIDs, lstPaths;
                if (args.Length > 1 && args[1] == "multi")
                {
                    hr = session.PickFolders(null, eFlags | EPickFolderFlags.MultiSelect, IntPtr.Zero, out lstIDs, out lstPaths);
                }
                else
                {
                    string sID, sPath;
                    hr = session.PickFolder(session.ContactsFolderID, eFlags, IntPtr.Zero, out sID, out sPath);
                    // The single result is wrapped in one-element lists so the printing loop below
                    // serves both cases.
                    lstIDs = new List<string> { sID };
                    lstPaths = new List<string> { sPath };
                }
                Console.WriteLine(hr);
                // The lists are read only while hr is OK, so a failed pick prints just the result
                // code.
                for (int i = 0; hr == HResult.OK && i < lstIDs.Count; i++)
                    Console.WriteLine("{0}\t{1}", lstIDs[i], lstPaths[i]);
                break;
            case "count":
                int cFound;
                hr = session.CountFolderContacts(args[1], out cFound, progress);
                Console.WriteLine("{0}: {1} contacts", hr, cFound);
                break;
            case "export":
                byte[] arCards;
                if (args.Length > 3) cMax = int.Parse(args[3]);
                // The named argument lets the parameters between cMax and oProgress keep their
                // defaults.
                hr = session.ExportFolder(args[1], out arCards, out cOK, out cSkipped, out cErrors, null, cMax, oProgress: progress);
                // The file is written whenever arCards is non-null, whatever hr is.
                if (arCards != null) File.WriteAllBytes(args[2], arCards);
                Console.WriteLine("{0}: exported {1}, skipped {2}, errors {3}", hr, cOK, cSkipped, cErrors);
                break;
            case "import":
                // The duplicate method is a plain int, 0 when absent; max is the fifth argument,
                // so giving a max also needs a method.
                int eCR = args.Length > 3 ? int.Parse(args[3]) : 0;
                if (args.Length > 4) cMax = int.Parse(args[4]);
                hr = session.ImportFolder(args[1], File.ReadAllBytes(args[2]), eCR, out cOK, out cSkipped, out cSkippedDups, out cErrors, cMax, progress);
                Console.WriteLine("{0}: imported {1}, skipped {2} ({3} duplicates), errors {4}", hr, cOK, cSkipped, cSkippedDups, cErrors);
                break;
            default:
                Console.WriteLine("unknown command " + args[0]);
                return false;
        }
        // The command succeeds only for HResult.OK, and true maps to exit code 0.
        return hr == HResult.OK;
    }

    /// <summary>
    /// A null result and a result with OK false both count as failure, and the null checks let the
    /// failure message print without throwing. On success the credentials are saved, and the result
    /// of that save decides the command's success.
    /// </summary>
    static bool Logged(Session session, Session.LoginResult res)
    {
        if (res == null || !res.OK)
        {
            Console.WriteLine("failed: status {0}, HTTP {1}", res == null ? null : res.peStatus, res == null ? null : res.peResponseCode);
            return false;
        }
        Console.WriteLine("OK, LoggedMode {0}\nContacts: {1} ({2})", session.LoggedMode, session.ContactsFolderID, session.ContactsFolderDisplayName);
        return session.Credentials.RegSave(RegPath, RegName);
    }
}
