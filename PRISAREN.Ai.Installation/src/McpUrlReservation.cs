/*
 * Manages an HTTP.sys URL reservation for the loopback /mcp/ prefix by driving netsh. Ensure
 * decides whether the current Windows user can already listen there and, if not, tries a one-off
 * elevated grant; Remove deletes the reservation only when it belongs to that user alone. Both
 * read the text of netsh http show urlacl, split it into per-URL blocks with Blocks, pull each
 * block's SDDL and judge its allow ACEs against the user's SID. After any elevated change the
 * listing is read again, so success is reported only when the new state is visible. The static
 * ...ForTest fields are shared state that replace the OS check, SID, listing, elevation, bind
 * probe and machine administrator lookup for every caller.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text.RegularExpressions;

namespace PRISAREN.Ai.Installation
{
    // Ensures the per-user HTTP.sys URL reservation the PRISAREN MCP endpoint needs to bind, and removes
    // it again on uninstall. Missing rights are reported together with the command an administrator
    // can run; the endpoint never falls back to a wider binding.
    public static class McpUrlReservation
    {
        /// <summary>
        /// Ensure returns NotWindows off Windows, Covered when a listed reservation already grants
        /// this user, BindsDirectly when a probe bind succeeds with no change, PrefixInUse when the
        /// probe reports HTTP.sys error 32 or 183, Added when the elevated grant shows up in a
        /// fresh listing, and Missing for every other outcome.
        /// </summary>
        public enum ReservationStatus
        {
            NotWindows,
            Covered,
            BindsDirectly,
            PrefixInUse,
            Added,
            Missing,
        }

        /// <summary>
        /// Detail is null for NotWindows, Covered, BindsDirectly and Added; PrefixInUse and Missing
        /// carry operator-facing text.
        /// </summary>
        public readonly struct ReservationResult
        {
            public ReservationResult(ReservationStatus status, string detail)
            {
                Status = status;
                Detail = detail;
            }

            public ReservationStatus Status { get; }
            public string Detail { get; }
        }

        /// <summary>
        /// Remove returns NotReserved off Windows or when no exact reservation is listed, Removed
        /// only after a fresh listing no longer shows it, and Retained whenever it leaves the
        /// reservation in place.
        /// </summary>
        public enum Removal
        {
            NotReserved,
            Removed,
            Retained,
        }

        /// <summary>
        /// Detail is null for NotReserved and Removed, and for Retained holds the reason, usually
        /// with an administrator command.
        /// </summary>
        public readonly struct RemovalResult
        {
            public RemovalResult(Removal status, string detail)
            {
                Status = status;
                Detail = detail;
            }

            public Removal Status { get; }
            public string Detail { get; }
        }

        public const int DefaultMcpPort = 7391;
        /// <summary>
        /// Upper bound on the SID-to-account translation in IsLocalAdministratorSid; when it
        /// expires, the user is treated as not the local Administrator.
        /// </summary>
        const int AccountLookupTimeoutMilliseconds = 5000;

        static readonly Regex PrefixShape = new Regex(
            @"^http://127\.0\.0\.1:(\d{1,5})/mcp/$",
            RegexOptions.CultureInvariant);

        /// <summary>
        /// Accepts only S followed by dash-separated digit groups, so the SID spliced into the
        /// netsh arguments and SDDL text can hold no spaces, quotes or parentheses.
        /// </summary>
        static readonly Regex SidShape = new Regex(
            @"^S(-\d+)+$",
            RegexOptions.CultureInvariant);

        // Only a DACL of plain allow ACEs (no deny ACE, no owner/group component) is eligible for
        // deletion; anything else is reported and kept.
        static readonly Regex PureAllowDacl = new Regex(
            @"^D:(\(\s*A;;[^;]*;;;[^\)]*\)\s*)+$",
            RegexOptions.CultureInvariant);

        public static string UrlPrefixFor(int port)
        {
            if (port <= 0 || port > 65535)
                throw new ArgumentOutOfRangeException(nameof(port));
            return "http://127.0.0.1:" + port + "/mcp/";
        }

        // Idempotent. Covered = the account already reaches urlPrefix (exact reservation or wildcard
        // superset with its SDDL naming the account). An exact reservation that does not cover the
        // account stays Missing with actionable guidance: HTTP.sys cannot extend a reservation in
        // place (netsh add fails with error 183) and another account's delegation is left alone.
        public static ReservationResult Ensure(string urlPrefix)
        {
            // Throws for a null or off-shape prefix even on other platforms, so bad input is never
            // hidden behind the NotWindows result.
            ValidatePrefix(urlPrefix);
            if (!IsWindows())
                return new ReservationResult(ReservationStatus.NotWindows, null);

            // The SID comes from the process token or UserSidForTest. The shape check matters
            // because the SID is pasted into the netsh argument and into the guidance text.
            string sid = CurrentUserSid();
            if (!SidShape.IsMatch(sid))
                throw new InvalidOperationException(
                    "The current Windows identity has no usable SID for a urlacl grant.");

            string reservations = ShowReservations();
            // When an exact reservation exists, only its SDDL decides coverage; wildcard supersets
            // are consulted only when no exact entry is listed. An empty listing (netsh failed or
            // timed out) gives null here and false from Covers, so the flow goes on to the probe.
            string exactSddl = ExactSddl(reservations, urlPrefix);
            bool covered = exactSddl != null
                ? GrantsListen(exactSddl, sid)
                : Covers(reservations, urlPrefix, sid);
            if (covered)
                return new ReservationResult(ReservationStatus.Covered, null);

            // The probe runs before any elevation, so a user who can already bind is never asked
            // for approval. An exception other than HttpListenerException is kept as text and maps
            // to probe -1.
            int probe;
            string probeFailure = null;
            try
            {
                probe = ProbeBind(urlPrefix);
            }
            catch (Exception exception)
            {
                probe = -1;
                probeFailure = exception.Message;
            }
            // A successful bind wins even over an exact reservation for another account, because
            // the user can already listen.
            if (probe == 0)
                return new ReservationResult(ReservationStatus.BindsDirectly, null);
            // An exact reservation exists but does not cover this user, and an add would collide
            // with it. No elevation is attempted, and the detail carries a merged SDDL when one
            // can be built.
            if (exactSddl != null)
                return new ReservationResult(
                    ReservationStatus.Missing, ForeignReservationDetail(urlPrefix, sid, exactSddl));
            // After an unexplained probe exception the state is unknown, so the manual grant is
            // reported instead of prompting for elevation.
            if (probeFailure != null)
                return new ReservationResult(
                    ReservationStatus.Missing, ProbeFailureDetail(urlPrefix, sid, probeFailure));
            if (probe == 32 || probe == 183) // ERROR_SHARING_VIOLATION / ERROR_ALREADY_EXISTS
                return new ReservationResult(ReservationStatus.PrefixInUse, PrefixInUseDetail(urlPrefix));

            string command = "http add urlacl url=" + urlPrefix + " sddl=D:(A;;GX;;;" + sid + ")";
            try
            {
                // A declined approval, a start failure, a timeout and a nonzero exit all surface
                // as exceptions and become Missing with that reason.
                RunElevated(command);
            }
            catch (Exception exception)
            {
                return new ReservationResult(
                    ReservationStatus.Missing, MissingDetail(urlPrefix, sid, exception.Message));
            }
            // A zero exit code is not trusted alone: the listing is read again, and the grant must
            // be visible through Covers before Added is returned.
            if (Covers(ShowReservations(), urlPrefix, sid))
                return new ReservationResult(ReservationStatus.Added, null);
            return new ReservationResult(
                ReservationStatus.Missing,
                MissingDetail(urlPrefix, sid, "the grant did not appear in netsh http show urlacl"));
        }

        // Uninstall counterpart of Ensure. Gates: the exact reservation exists, its SDDL is a plain
        // allow-only DACL, and the process user is the SOLE trustee (deleting a multi-account grant
        // would silently break the other accounts). Any failure degrades to Retained with the exact
        // manual command; uninstall never fails on this step.
        public static RemovalResult Remove(string urlPrefix)
        {
            ValidatePrefix(urlPrefix);
            if (!IsWindows())
                return new RemovalResult(Removal.NotReserved, null);

            // Only an exact reservation can be deleted here; a wildcard entry that also covers the
            // prefix is never touched. An empty netsh listing counts as nothing to remove.
            string sddl = ExactSddl(ShowReservations(), urlPrefix);
            if (sddl == null)
                return new RemovalResult(Removal.NotReserved, null);

            if (!PureAllowDacl.IsMatch(sddl.Trim()))
                return new RemovalResult(
                    Removal.Retained,
                    "The MCP URL reservation for " + urlPrefix +
                    " was kept: its security descriptor carries entries other than plain allow ACEs " +
                    "(a deny or audit ACE, or owner/group data), which unattended removal must not " +
                    "touch. An administrator can review it with: " +
                    "netsh http show urlacl url=" + urlPrefix);

            // The SID is only compared against the trustees; the delete command below names just
            // the URL.
            string sid = CurrentUserSid();
            if (!GrantsExclusively(sddl, sid))
                return new RemovalResult(
                    Removal.Retained,
                    "The MCP URL reservation for " + urlPrefix +
                    " was kept: it also grants other principals, and deleting it would break their " +
                    "installs. An administrator can remove it with: " +
                    "netsh http delete urlacl url=" + urlPrefix);

            try
            {
                // The delete removes the whole reservation, which is why the sole-trustee gate
                // above must pass first.
                RunElevated("http delete urlacl url=" + urlPrefix);
            }
            catch (Exception exception)
            {
                return new RemovalResult(
                    Removal.Retained,
                    "The MCP URL reservation for " + urlPrefix +
                    " was kept: the elevated delete could not run (" + exception.Message +
                    "). An administrator can remove it with: netsh http delete urlacl url=" +
                    urlPrefix);
            }

            // Re-check: a zero exit code must still mean the reservation is gone.
            if (ExactSddl(ShowReservations(), urlPrefix) != null)
                return new RemovalResult(
                    Removal.Retained,
                    "The MCP URL reservation for " + urlPrefix +
                    " was kept: the elevated delete reported success but the reservation is still " +
                    "present.");
            return new RemovalResult(Removal.Removed, null);
        }

        // Does an http.sys urlacl ("Reserved URL" groups of "SDDL: D:(...)" entries, as shown by
        // netsh http show urlacl) give userSid the right to listen on urlPrefix? A reservation for
        // the exact URL counts, and so does a wildcard host (+ or *) on the same port whose path is
        // a prefix of the requested path and whose SDDL grants the user. Other ports, literal hosts
        // and deny entries never count.
        internal static bool Covers(string showOutput, string urlPrefix, string userSid)
        {
            // An empty listing or SID means no coverage, which sends Ensure on to the bind probe.
            if (string.IsNullOrEmpty(showOutput) || string.IsNullOrEmpty(userSid))
                return false;
            foreach (var block in Blocks(showOutput))
            {
                string reservedUrl = block.Item1;
                string body = block.Item2;
                // Every block is tried, so either an exact entry or a wildcard entry on the same
                // port can supply the grant.
                if (!CoversUrl(reservedUrl, urlPrefix))
                    continue;
                string sddl = Sddl(body);
                // A block without an SDDL line is skipped, not treated as a grant.
                if (sddl != null && GrantsListen(sddl, userSid))
                    return true;
            }
            return false;
        }

        // The SDDL of the exact (case-insensitively equal) reservation block, or null when absent;
        // wildcard supersets are not matched.
        internal static string ExactSddl(string showOutput, string urlPrefix)
        {
            if (string.IsNullOrEmpty(showOutput))
                return null;
            foreach (var block in Blocks(showOutput))
            {
                // Returns at the first match, so a URL listed twice uses its first block; a
                // matching block with no SDDL line also yields null.
                if (string.Equals(block.Item1, urlPrefix, StringComparison.OrdinalIgnoreCase))
                    return Sddl(block.Item2);
            }
            return null;
        }

        // True when the exact reservation grants listen to exactly the user's own account by SID
        // and by nothing else; deleting such a reservation affects no other principal.
        internal static bool GrantsExclusively(string sddl, string userSid)
        {
            // The allow-only shape is checked again here, so a DACL with deny or other ACEs is
            // never reported as exclusive.
            if (!PureAllowDacl.IsMatch(sddl.Trim()))
                return false;
            var trustees = Trustees(sddl);
            // An empty trustee list is never exclusive. An Everyone grant fails unless the user
            // SID is S-1-1-0, so D:(A;;GX;;;WD) blocks removal.
            return trustees.Count > 0 &&
                trustees.TrueForAll(trustee => TrusteeMatchesUserExactly(trustee, userSid));
        }

        /// <summary>
        /// Collects the trimmed trustee of each allow ACE; for
        /// D:(A;;GX;;;S-1-5-21-1-2-3-1001)(A;;GX;;;BA) it returns the SID and BA. ACEs of other
        /// types are not captured.
        /// </summary>
        internal static System.Collections.Generic.List<string> Trustees(string sddl)
        {
            var result = new System.Collections.Generic.List<string>();
            foreach (Match match in Regex.Matches(sddl, @"\(\s*A;;[^;]*;;;([^\)]+)\)"))
                result.Add(match.Groups[1].Value.Trim());
            return result;
        }

        /// <summary>
        /// An allow ACE counts when its rights field contains GX or GA, and its trustee is the user
        /// (including the aliases TrusteeMatchesUserExactly resolves), Everyone (WD or S-1-1-0) or
        /// Authenticated Users (AU or S-1-5-11). Other group grants are not resolved by membership.
        /// </summary>
        static bool GrantsListen(string sddl, string userSid)
        {
            foreach (Match match in Regex.Matches(sddl, @"\(\s*A;;([^;]*);;;([^\)]+)\)"))
            {
                string rights = match.Groups[1].Value;
                string trustee = match.Groups[2].Value.Trim();
                // Substring test, so a combined rights field such as GRGX also matches.
                if (rights.IndexOf("GX", StringComparison.OrdinalIgnoreCase) < 0 &&
                    rights.IndexOf("GA", StringComparison.OrdinalIgnoreCase) < 0)
                {
                    continue;
                }
                if (TrusteeMatchesUserExactly(trustee, userSid) ||
                    string.Equals(trustee, "WD", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(trustee, "S-1-1-0", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(trustee, "AU", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(trustee, "S-1-5-11", StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Matches a trustee either by literal SID or by an SDDL alias resolved to its well-known
        /// SID, and aliases absent from the switch never match. LA is the one alias whose SID
        /// depends on the machine, so it goes through IsLocalAdministratorSid.
        /// </summary>
        static bool TrusteeMatchesUserExactly(string trustee, string userSid)
        {
            if (string.Equals(trustee, userSid, StringComparison.OrdinalIgnoreCase))
                return true;
            if (string.Equals(trustee, "LA", StringComparison.OrdinalIgnoreCase))
                return IsLocalAdministratorSid(userSid);

            string expected;
            switch (trustee.ToUpperInvariant())
            {
                case "WD": expected = "S-1-1-0"; break;
                case "AU": expected = "S-1-5-11"; break;
                case "AN": expected = "S-1-5-7"; break;
                case "IU": expected = "S-1-5-4"; break;
                case "SU": expected = "S-1-5-6"; break;
                case "SY": expected = "S-1-5-18"; break;
                case "LS": expected = "S-1-5-19"; break;
                case "NS": expected = "S-1-5-20"; break;
                case "BA": expected = "S-1-5-32-544"; break;
                case "BU": expected = "S-1-5-32-545"; break;
                default: return false;
            }
            return string.Equals(expected, userSid, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Two steps: the SID must end in RID 500, and the account it translates to must have the
        /// local machine name as its domain, which refuses a domain's RID-500 account.
        /// S-1-5-21-1-2-3-500 passes the first step; S-1-5-21-1-2-3-1001 does not.
        /// </summary>
        static bool IsLocalAdministratorSid(string userSid)
        {
            if (!string.Equals(
                    LocalAdministratorSid(userSid),
                    userSid,
                    StringComparison.OrdinalIgnoreCase))
                return false;
            if (MachineAdministratorSidForTest != null)
                return string.Equals(
                    MachineAdministratorSidForTest(),
                    userSid,
                    StringComparison.OrdinalIgnoreCase);
            try
            {
                // The translation runs on a pool task so that a slow account lookup can be
                // abandoned after the timeout instead of blocking the caller.
                var lookup = System.Threading.Tasks.Task.Run(() =>
                {
                    var ntAccount = (NTAccount)new SecurityIdentifier(userSid)
                        .Translate(typeof(NTAccount));
                    // An account name with no backslash, or one at index 0, has no domain part and
                    // fails.
                    int separator = ntAccount.Value.IndexOf('\\');
                    return separator > 0 &&
                        string.Equals(
                            ntAccount.Value.Substring(0, separator),
                            Environment.MachineName,
                            StringComparison.OrdinalIgnoreCase);
                });
                if (!lookup.Wait(AccountLookupTimeoutMilliseconds))
                {
                    // The abandoned task may still fault later; this continuation reads its
                    // Exception so the fault counts as observed.
                    lookup.ContinueWith(
                        t => t.Exception,
                        System.Threading.Tasks.TaskContinuationOptions.OnlyOnFaulted |
                        System.Threading.Tasks.TaskContinuationOptions.ExecuteSynchronously);
                    return false;
                }
                // Result rethrows a task fault wrapped in AggregateException, which the catch
                // turns into false.
                return lookup.Result;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Replaces the last dash-separated component with 500, so S-1-5-21-1-2-3-1001 becomes
        /// S-1-5-21-1-2-3-500. It returns null when no dash lies past index 0, and the caller's
        /// comparison with null is false.
        /// </summary>
        static string LocalAdministratorSid(string userSid)
        {
            int separator = userSid.LastIndexOf('-');
            return separator > 0 ? userSid.Substring(0, separator) + "-500" : null;
        }

        // Reserved-URL header line plus the indented parameter lines that belong to it (User:, SDDL:).
        static System.Collections.Generic.List<Tuple<string, string>> Blocks(string output)
        {
            var result = new System.Collections.Generic.List<Tuple<string, string>>();
            // Any line containing an http or https URL starts a new block, wherever the URL sits
            // on the line; the URL runs up to the first whitespace.
            var urlLine = new Regex(@"https?://\S+", RegexOptions.IgnoreCase);
            string currentUrl = null;
            var body = new System.Text.StringBuilder();
            // Splitting on \n and trimming \r handles both CRLF and LF output.
            foreach (string raw in output.Split('\n'))
            {
                string line = raw.TrimEnd('\r');
                Match match = urlLine.Match(line);
                if (match.Success)
                {
                    // The previous block is closed when the next URL line arrives. Lines before
                    // the first URL line are dropped.
                    if (currentUrl != null)
                        result.Add(Tuple.Create(currentUrl, body.ToString()));
                    currentUrl = match.Value;
                    body.Clear();
                }
                else if (currentUrl != null)
                {
                    body.AppendLine(line);
                }
            }
            // Closes the final block, which no later URL line ends.
            if (currentUrl != null)
                result.Add(Tuple.Create(currentUrl, body.ToString()));
            return result;
        }

        static bool CoversUrl(string reservedUrl, string urlPrefix)
        {
            if (string.Equals(reservedUrl, urlPrefix, StringComparison.OrdinalIgnoreCase))
                return true;
            string reservedHost, reservedPort, reservedPath;
            string host, port, path;
            if (!SplitPrefix(reservedUrl, out reservedHost, out reservedPort, out reservedPath) ||
                !SplitPrefix(urlPrefix, out host, out port, out path))
                return false;
            // Wildcard hosts accept any host on the same port; everything else must match exactly.
            if ((reservedHost == "+" || reservedHost == "*") &&
                string.Equals(reservedPort, port, StringComparison.Ordinal))
                return path.StartsWith(reservedPath, StringComparison.OrdinalIgnoreCase);
            return false;
        }

        // Splits an http://host:port/path prefix. A URL of another scheme, or without an explicit
        // port followed by a path, is not split and so never counts as a wildcard superset.
        internal static bool SplitPrefix(string url, out string host, out string port, out string path)
        {
            host = port = path = "";
            if (!url.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
                return false;
            string specRest = url.Substring("http://".Length);
            int colon = specRest.IndexOf(':');
            int slash = specRest.IndexOf('/');
            if (colon <= 0 || slash <= colon)
                return false;
            host = specRest.Substring(0, colon);
            port = specRest.Substring(colon + 1, slash - colon - 1);
            path = specRest.Substring(slash);
            return true;
        }

        /// <summary>
        /// Takes everything after the first SDDL: marker in the block, trimmed, which also drops
        /// the AppendLine terminators. Returns null when the block has no marker.
        /// </summary>
        static string Sddl(string blockBody)
        {
            int index = blockBody.IndexOf("SDDL:", StringComparison.OrdinalIgnoreCase);
            return index < 0 ? null : blockBody.Substring(index + "SDDL:".Length).Trim();
        }

        // Test seams for OS, identity, elevation and probe behavior; null = real behavior.
        internal static bool? ForceWindowsForTest;
        internal static string UserSidForTest;
        internal static Func<string> ShowReservationsForTest;
        /// <summary>
        /// Receives the ProcessStartInfo that would be launched; a nonzero return raises the same
        /// exception text as a failed netsh exit.
        /// </summary>
        internal static Func<ProcessStartInfo, int> ElevatedRunnerForTest;
        internal static Func<string, int> ProbeBindForTest;
        /// <summary>
        /// Replaces only the machine-name account lookup in IsLocalAdministratorSid; the RID-500
        /// check still runs before it.
        /// </summary>
        internal static Func<string> MachineAdministratorSidForTest;

        static void ValidatePrefix(string urlPrefix)
        {
            if (urlPrefix == null)
                throw new ArgumentNullException(nameof(urlPrefix));
            var match = PrefixShape.Match(urlPrefix);
            if (!match.Success || !int.TryParse(match.Groups[1].Value, out int port) ||
                port <= 0 || port > 65535)
                throw new ArgumentException(
                    "Expected the MCP prefix shape http://127.0.0.1:<port>/mcp/: " + urlPrefix,
                    nameof(urlPrefix));
        }

        // 0 = bindable (our listener closes immediately); otherwise the HTTP.sys error code.
        static int ProbeBind(string urlPrefix)
        {
            if (ProbeBindForTest != null)
                return ProbeBindForTest(urlPrefix);
            var listener = new HttpListener();
            try
            {
                listener.Prefixes.Add(urlPrefix);
                listener.Start();
                return 0;
            }
            catch (HttpListenerException exception)
            {
                // Only HttpListenerException is turned into a code; other exceptions from Add or
                // Start propagate to Ensure, which records their message.
                return exception.ErrorCode;
            }
            finally
            {
                // Close also runs after a successful Start, so the probe never keeps the prefix
                // bound.
                listener.Close();
            }
        }

        /// <summary>
        /// The same grant Ensure runs elevated, prefixed with netsh so an administrator can paste
        /// it as is.
        /// </summary>
        static string GrantCommand(string urlPrefix, string sid)
        {
            return "netsh http add urlacl url=" + urlPrefix + " sddl=D:(A;;GX;;;" + sid + ")";
        }

        /// <summary>
        /// Used both when elevation fails and when the grant is not visible afterwards; the reason
        /// text tells the two apart.
        /// </summary>
        static string MissingDetail(string urlPrefix, string sid, string reason)
        {
            return
                "The MCP URL reservation for " + urlPrefix + " was not created (" + reason + "). " +
                "PRISAREN MCP is installed, but the endpoint cannot bind until the reservation exists - " +
                "the editor reports the same fix when it starts. Grant it once from an elevated " +
                "prompt: " + GrantCommand(urlPrefix, sid);
        }

        // An exact reservation that does not cover this user: HTTP.sys cannot extend it in place
        // (netsh add with a new SID is refused with error 183), so it is left untouched. When the
        // existing SDDL is plain allow-only ACEs, hand the operator the exact merged grant; opaque
        // grammar degrades to the prose detail.
        static string ForeignReservationDetail(string urlPrefix, string sid, string existingSddl)
        {
            string merged = MergedSddl(existingSddl, sid);
            if (merged == null)
                return
                    "The MCP endpoint address " + urlPrefix + " is already reserved for an account " +
                    "that does not cover this user; netsh cannot extend a reservation in place (an " +
                    "add fails with error 183), so it was left untouched. PRISAREN MCP is installed, but " +
                    "the endpoint cannot bind until an administrator re-creates the reservation " +
                    "including this user's SID " + sid + " (netsh http show urlacl lists its " +
                    "current grants).";
            return
                "The MCP endpoint address " + urlPrefix + " is already reserved for an account that " +
                "does not cover this user; netsh cannot extend a reservation in place (an add fails " +
                "with error 183), so it was left untouched. PRISAREN MCP is installed, but the endpoint " +
                "cannot bind until an administrator re-creates the reservation preserving every " +
                "existing grant and adding this user:\n" +
                "netsh http delete urlacl url=" + urlPrefix + "\n" +
                "netsh http add urlacl url=" + urlPrefix + " sddl=" + merged;
        }

        // The reservation's existing SDDL plus this user's grant when the ACEs are plain
        // allow-only; otherwise null.
        internal static string MergedSddl(string existingSddl, string sid)
        {
            string trimmed = existingSddl.Trim();
            if (!PureAllowDacl.IsMatch(trimmed))
                return null;
            // Appends the user's ACE after the existing ones: D:(A;;GX;;;S-1-5-21-1-2-3-1002)
            // becomes D:(A;;GX;;;S-1-5-21-1-2-3-1002)(A;;GX;;;S-1-5-21-1-2-3-1001).
            return trimmed + "(A;;GX;;;" + sid + ")";
        }

        static string PrefixInUseDetail(string urlPrefix)
        {
            return
                "A running process already holds " + urlPrefix + " (HTTP.sys sharing violation), so " +
                "no URL reservation was added - a grant cannot change a live bind conflict. When the " +
                "holder is the running PRISAREN editor itself it already proves this user can bind the " +
                "endpoint. Informational only; no user action needed.";
        }

        static string ProbeFailureDetail(string urlPrefix, string sid, string reason)
        {
            return
                "The MCP URL reservation for " + urlPrefix + " could not be evaluated: the bind probe " +
                "failed (" + reason + "). PRISAREN MCP is installed; if the endpoint cannot bind at startup " +
                "the editor reports the same fix. To grant it ahead of time from an elevated prompt: " +
                GrantCommand(urlPrefix, sid);
        }

        static bool IsWindows()
        {
            // A non-null ForceWindowsForTest overrides the runtime check in either direction.
            return ForceWindowsForTest ?? RuntimeInformation.IsOSPlatform(OSPlatform.Windows);
        }

        static string CurrentUserSid()
        {
            if (UserSidForTest != null)
                return UserSidForTest;
            // The identity is disposed after its SID string is read. A token without a user SID
            // throws rather than yielding an empty grant.
            using (var identity = WindowsIdentity.GetCurrent())
            {
                string sid = identity.User?.Value;
                if (sid == null)
                    throw new InvalidOperationException("The current Windows user has no SID.");
                return sid;
            }
        }

        // Enumerating reservations is not elevation-gated.
        static string ShowReservations()
        {
            // A null test listing becomes empty, so callers need not handle null.
            if (ShowReservationsForTest != null)
                return ShowReservationsForTest() ?? "";
            try
            {
                // Redirecting output requires UseShellExecute false. Standard error is not
                // captured.
                var psi = new ProcessStartInfo("netsh.exe", "http show urlacl")
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    CreateNoWindow = true,
                };
                using (var process = Process.Start(psi))
                {
                    if (process == null)
                        return "";
                    // Drain output concurrently: reading only after the exit wait deadlocks once
                    // the pipe buffer fills on a large urlacl table.
                    var drain = process.StandardOutput.ReadToEndAsync();
                    // After 30 seconds the process is killed and the listing treated as empty,
                    // which Ensure reads as no reservation and Remove as nothing to delete.
                    if (!process.WaitForExit(30000))
                    {
                        try { process.Kill(); } catch (Exception) { /* best effort */ }
                        return "";
                    }
                    // The parameterless wait lets the exit finish processing before ExitCode is read.
                    process.WaitForExit();
                    // A nonzero exit also yields an empty listing, discarding whatever output was
                    // read.
                    return process.ExitCode == 0 ? drain.Result : "";
                }
            }
            catch (Exception)
            {
                // Start failures end here and also yield an empty listing.
                return "";
            }
        }

        // Runs netsh through UAC elevation; every failure is reported as an exception.
        static void RunElevated(string netshArguments)
        {
            // The runas verb needs UseShellExecute true, so no output can be redirected; the exit
            // code is the only signal.
            var psi = new ProcessStartInfo("netsh.exe", netshArguments)
            {
                UseShellExecute = true,
                Verb = "runas",
                WindowStyle = ProcessWindowStyle.Hidden,
            };
            // The seam sees the fully built start info, verb and arguments included.
            if (ElevatedRunnerForTest != null)
            {
                int testResult = ElevatedRunnerForTest(psi);
                if (testResult != 0)
                    throw new InvalidOperationException("netsh " + netshArguments + " failed with exit code " + testResult + ".");
                return;
            }
            Process process;
            try
            {
                process = Process.Start(psi);
            }
            catch (System.ComponentModel.Win32Exception exception) when (exception.NativeErrorCode == 1223)
            {
                // Native error 1223 from the start is treated as a declined approval and given a
                // message asking to retry. Other Win32 errors propagate unchanged.
                throw new InvalidOperationException(
                    "The one-time administrator approval for the MCP URL reservation was declined. " +
                    "PRISAREN MCP cannot bind without it; retry the installation to be asked again.");
            }
            // A null process is reported as a start failure.
            if (process == null)
                throw new InvalidOperationException("netsh did not start: " + netshArguments);
            using (process)
            {
                // On timeout the process is killed where possible and the call fails, so Ensure
                // reports Missing and Remove reports Retained.
                if (!process.WaitForExit(120000))
                {
                    try { process.Kill(); } catch (Exception) { /* best effort */ }
                    throw new InvalidOperationException(
                        "The elevated netsh reservation did not finish within two minutes: " + netshArguments);
                }
                if (process.ExitCode != 0)
                    throw new InvalidOperationException(
                        "netsh " + netshArguments + " failed with exit code " + process.ExitCode + ".");
            }
        }
    }
}
