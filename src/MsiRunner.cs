/*
 * Runs Windows Installer installs and uninstalls with msi.dll's own UI turned off, answering its
 * messages in a managed handler that turns progress records into one 0..1 fraction and
 * action-start messages into status lines. Run resets the per-run counters, swaps the handler in
 * for the length of the call and restores the previous handler afterwards, so each call starts
 * with fresh state. Error prompts are answered without showing anything, and CancelRequested
 * becomes a cancel reply on the next progress, action-data or action-start message. Static helpers
 * read a property from a package database, list products that share an upgrade code and query an
 * installed product.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace RenbeVex;

// Drives msi.dll through an external UI handler. Install and Uninstall block the calling
// thread until msi.dll returns; Progress and Status are raised on that same thread.
internal sealed class MsiRunner
{
    public const uint Success = 0;
    /// <summary>
    /// Install and Uninstall hand back msi.dll's result code unchanged, so callers compare it with
    /// these values.
    /// </summary>
    public const uint SuccessRebootRequired = 3010;
    public const uint UserExit = 1602;

    public event Action<double>? Progress;   // 0..1, overall
    public event Action<string>? Status;

    /// <summary>
    /// Holds the last non-empty text from an error, fatal-exit or user message of the current run;
    /// Run clears it first.
    /// </summary>
    public string? LastError { get; private set; }
    // Set from any thread (the Cancel button); the install callback turns it into IDCANCEL.
    public volatile bool CancelRequested;

    private readonly NativeMethods.InstallUIHandler _handler; // rooted: the native side calls it for the whole install
    /// <summary>
    /// _total and _done count the package's own progress units; _step is the per-ActionData
    /// increment announced by a type-1 progress record.
    /// </summary>
    private long _total, _done, _step;
    /// <summary>
    /// _actionData switches on the per-ActionData ticks; _script tells Report which part of the bar
    /// the fraction fills.
    /// </summary>
    private bool _actionData, _forward = true, _script;       // forward = install, not rollback
    // INSTALLLOGMODE flags: fatal exit, error, warning, user, files in use, out of disk space,
    // action start, action data, progress, restart-manager files in use.
    private const uint MessageFilter = 0x020007AF;

    /// <summary>
    /// Dialog result codes handed back to msi.dll as the answer to each message.
    /// </summary>
    private const int IDOK = 1;
    private const int IDCANCEL = 2;
    private const int IDABORT = 3;
    private const int IDIGNORE = 5;
    private const int IDNO = 7;

    public MsiRunner() => _handler = OnMessage;

    public uint Install(string msiPath, string commandLine) => Run(() =>
        NativeMethods.MsiInstallProduct(msiPath, commandLine));

    /// <summary>
    /// Removes the product by asking for the absent state at the default install level; the same
    /// handler and counters apply as for Install.
    /// </summary>
    public uint Uninstall(string productCode, string commandLine) => Run(() =>
        NativeMethods.MsiConfigureProductEx(productCode, NativeMethods.INSTALLLEVEL_DEFAULT,
                                            NativeMethods.INSTALLSTATE_ABSENT, commandLine));

    private uint Run(Func<uint> call)
    {
        // Counters from an earlier run are cleared so progress starts at zero and an old LastError
        // is not reported again.
        _total = _done = _step = 0;
        _forward = true;
        _actionData = _script = false;
        LastError = null;
        // No internal UI: everything shown comes through the external handler.
        NativeMethods.MsiSetInternalUI(NativeMethods.INSTALLUILEVEL_NONE, IntPtr.Zero);
        // The previous handler is kept so the finally block can put it back even when the call
        // throws.
        var previous = NativeMethods.MsiSetExternalUI(_handler, MessageFilter, IntPtr.Zero);
        try
        {
            return call();
        }
        finally
        {
            NativeMethods.MsiSetExternalUI(previous, 0, IntPtr.Zero);
        }
    }

    private int OnMessage(IntPtr context, uint messageType, string? message)
    {
        // For example, 0x0A000004 yields kind INSTALLMESSAGE_PROGRESS and flags 4; the low nibble
        // carries the message-box button set that error prompts use.
        uint kind = messageType & 0xFF000000;          // message identifier, in the high byte
        uint flags = messageType & 0x0F;               // button set

        switch (kind)
        {
            case NativeMethods.INSTALLMESSAGE_PROGRESS:
                OnProgress(message);
                return CancelRequested ? IDCANCEL : IDOK;

            case NativeMethods.INSTALLMESSAGE_ACTIONDATA:
                // Advance by the announced step only when the action asked for per-message ticks.
                if (_actionData && _total > 0)
                {
                    // During rollback _done counts down from _total, so the step is subtracted.
                    _done += _forward ? _step : -_step;
                    Report();
                }
                return CancelRequested ? IDCANCEL : IDOK;

            case NativeMethods.INSTALLMESSAGE_ACTIONSTART:
                var line = ActionDescription(message);
                if (line.Length > 0) Status?.Invoke(line);
                return CancelRequested ? IDCANCEL : IDOK;

            case NativeMethods.INSTALLMESSAGE_FATALEXIT:
            case NativeMethods.INSTALLMESSAGE_ERROR:
                // Each new message overwrites the text, so the last error of the run is the one
                // kept.
                if (!string.IsNullOrEmpty(message)) LastError = message;
                // Picks an answer that closes the prompt without user input: OK for an OK box,
                // Cancel for OK/Cancel and Retry/Cancel, Abort for Abort/Retry/Ignore, No for both
                // Yes/No sets.
                return flags switch
                {
                    0 => IDOK,
                    1 => IDCANCEL,
                    2 => IDABORT,
                    3 or 4 => IDNO,
                    5 => IDCANCEL,
                    _ => IDOK
                };

            case NativeMethods.INSTALLMESSAGE_USER:
                if (!string.IsNullOrEmpty(message)) LastError = message;
                return IDOK;

            case NativeMethods.INSTALLMESSAGE_FILESINUSE:
                // Files-in-use prompts get Ignore instead of being shown.
                return IDIGNORE;

            case NativeMethods.INSTALLMESSAGE_RMFILESINUSE:
                return IDOK;

            default:
                return 0; // not displayed
        }
    }

    private void OnProgress(string? message)
    {
        var f = ParseFields(message);
        // Every record type reads the value after its type number, so shorter records are ignored.
        if (f.Count < 2) return;
        switch (f[0])
        {
            // For example "1: 0 2: 5000 3: 0 4: 0" parses to [0, 5000, 0, 0]: total 5000, forward,
            // done 0, executing the script.
            case 0: // reset: total, direction, optional script flag
                _total = f[1];
                // A missing or zero direction means forward; anything else runs backward, starting
                // _done at _total.
                _forward = f.Count < 3 || f[2] == 0;
                _done = _forward ? 0 : _total;
                _actionData = false;
                _script = f.Count >= 4 && f[3] == 0; // 0 = executing the script, 1 = generating it
                break;
            case 1: // units per action message — they scale the next ticks
                // For example "1: 1 2: 10 3: 1" sets _step to 10 and turns per-ActionData ticks
                // on; a third field of 0 or none turns them off.
                _actionData = f.Count >= 3 && f[2] != 0;
                _step = f[1];
                break;
            case 2: // ticks
                // Ticks before any reset are dropped because there is no total to measure them
                // against.
                if (_total == 0) return;
                // For example, with done at 1000, a forward tick of 250 makes 1250.
                _done += _forward ? f[1] : -f[1];
                break;
            case 3: // add to the total
                _total += f[1];
                break;
            default:
                return;
        }
        Report();
    }

    /// <summary>
    /// Converts the counters into the overall bar position; half done gives 0.05 while the script
    /// is generated and 0.55 while it is executed.
    /// </summary>
    private void Report()
    {
        // Also keeps the division below from using a zero total.
        if (_total <= 0) return;
        // Clamped so overshooting ticks or rollback past zero stay in range; 6000 done of 5000
        // gives 1.
        var fraction = Math.Max(0, Math.Min(1, (double)_done / _total));
        // While the script is generated the bar covers the first tenth; executing it fills the rest.
        Progress?.Invoke(_script ? 0.10 + 0.90 * fraction : 0.10 * fraction);
    }

    // Takes the text after the first ". " up to the next one, without bracketed tokens;
    // text that still holds a colon is dropped.
    internal static string ActionDescription(string? message)
    {
        // For example "Action X: InstallFiles. Copying new files. [1]" becomes "Copying new
        // files"; text with no ". " yields an empty string, which the caller skips.
        if (string.IsNullOrEmpty(message)) return "";
        int sep = message.IndexOf(". ", StringComparison.Ordinal);
        if (sep < 0) return "";
        var rest = message.Substring(sep + 2);
        int end = rest.IndexOf(". ", StringComparison.Ordinal);
        if (end >= 0) rest = rest.Substring(0, end);
        rest = Regex.Replace(rest, @"\[[^\]]*\]", ""); // bracketed tokens
        if (rest.IndexOf(':') >= 0) return "";
        return rest.Trim(' ', '.', ',', ':', '\t');
    }

    // Progress records read "1: 0 2: 1234 3: 0 ..."; keep the numbers and skip the field labels.
    private static List<long> ParseFields(string? message)
    {
        // For example "1: 2 2: 250" yields [2, 250]; tokens that are neither labels nor integers
        // are dropped silently.
        var values = new List<long>();
        if (string.IsNullOrEmpty(message)) return values;
        foreach (var raw in message.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
        {
            if (raw.EndsWith(":", StringComparison.Ordinal)) continue;
            if (long.TryParse(raw, System.Globalization.NumberStyles.Integer,
                              System.Globalization.CultureInfo.InvariantCulture, out long v))
                values.Add(v);
        }
        return values;
    }

    // --- read-only helpers -------------------------------------------------------------------

    public static string? ReadProperty(string msiPath, string property)
    {
        // A null persist value opens the package read-only; any nonzero status ends the lookup
        // with null.
        if (NativeMethods.MsiOpenDatabase(msiPath, IntPtr.Zero, out var db) != 0) return null;
        try
        {
            // The ? marker is bound to field 1 of the parameter record, so the property name never
            // becomes part of the SQL text.
            var query = "SELECT `Value` FROM `Property` WHERE `Property`=?";
            if (NativeMethods.MsiDatabaseOpenView(db, query, out var view) != 0) return null;
            try
            {
                var parameters = NativeMethods.MsiCreateRecord(1);
                try
                {
                    if (NativeMethods.MsiRecordSetString(parameters, 1, property) != 0) return null;
                    if (NativeMethods.MsiViewExecute(view, parameters) != 0) return null;
                }
                finally { NativeMethods.MsiCloseHandle(parameters); }
                // No matching row means the property is not defined, reported as null.
                if (NativeMethods.MsiViewFetch(view, out var record) != 0) return null;
                try
                {
                    var sb = new StringBuilder(256);
                    uint len = (uint)sb.Capacity;
                    // A value longer than the 256-character buffer makes MsiRecordGetString fail,
                    // so null comes back instead of a cut-off value.
                    return NativeMethods.MsiRecordGetString(record, 1, sb, ref len) == 0 ? sb.ToString() : null;
                }
                finally { NativeMethods.MsiCloseHandle(record); }
            }
            finally { NativeMethods.MsiCloseHandle(view); }
        }
        finally { NativeMethods.MsiCloseHandle(db); }
    }

    public static List<string> RelatedProducts(string upgradeCode)
    {
        var result = new List<string>();
        // Indexes from 0 until msi.dll returns nonzero; any status other than success ends the
        // list and returns what was collected.
        for (uint i = 0; ; i++)
        {
            // 39 characters hold a braced GUID product code plus its terminator.
            var sb = new StringBuilder(39);
            if (NativeMethods.MsiEnumRelatedProducts(upgradeCode, 0, i, sb) != 0) break;
            result.Add(sb.ToString());
        }
        return result;
    }

    public static string? ProductInfo(string productCode, string property)
    {
        var sb = new StringBuilder(512);
        uint len = (uint)sb.Capacity;
        // Null on any nonzero status, including an unknown product or a value longer than the
        // 512-character buffer.
        return NativeMethods.MsiGetProductInfo(productCode, property, sb, ref len) == 0 ? sb.ToString() : null;
    }

    private static class NativeMethods
    {
        /// <summary>
        /// Paired with IntPtr.Zero in Run so msi.dll opens no windows of its own.
        /// </summary>
        public const int INSTALLUILEVEL_NONE = 2;
        public const int INSTALLLEVEL_DEFAULT = 0;
        public const int INSTALLSTATE_ABSENT = 2;

        public const uint INSTALLMESSAGE_FATALEXIT = 0x00000000;
        public const uint INSTALLMESSAGE_ERROR = 0x01000000;
        public const uint INSTALLMESSAGE_USER = 0x03000000;
        public const uint INSTALLMESSAGE_FILESINUSE = 0x05000000;
        public const uint INSTALLMESSAGE_ACTIONSTART = 0x08000000;
        public const uint INSTALLMESSAGE_ACTIONDATA = 0x09000000;
        public const uint INSTALLMESSAGE_PROGRESS = 0x0A000000;
        public const uint INSTALLMESSAGE_RMFILESINUSE = 0x19000000;

        /// <summary>
        /// The message arrives as a UTF-16 string, or null when msi.dll passes none.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Winapi, CharSet = CharSet.Unicode)]
        public delegate int InstallUIHandler(IntPtr context,
            uint messageType, [MarshalAs(UnmanagedType.LPWStr)] string? message);

        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        public static extern int MsiSetInternalUI(int uiLevel, IntPtr window);

        /// <summary>
        /// Returns the handler that was set before, which Run puts back when the call ends.
        /// </summary>
        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        public static extern InstallUIHandler? MsiSetExternalUI(InstallUIHandler? handler, uint messageFilter, IntPtr context);

        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        public static extern uint MsiInstallProduct(string packagePath, string? commandLine);

        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        public static extern uint MsiConfigureProductEx(string product, int installLevel, int installState, string? commandLine);

        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        public static extern uint MsiEnumRelatedProducts(string upgradeCode, uint reserved, uint index, StringBuilder productBuf);

        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        public static extern uint MsiGetProductInfo(string product, string property, StringBuilder value, ref uint valueLength);

        // --- MSI database reads (no admin rights needed) ---

        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        public static extern uint MsiOpenDatabase(string databasePath, IntPtr persist, out IntPtr database);

        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        public static extern uint MsiDatabaseOpenView(IntPtr database, string query, out IntPtr view);

        [DllImport("msi.dll")]
        public static extern IntPtr MsiCreateRecord(uint paramCount);

        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        public static extern uint MsiRecordSetString(IntPtr record, uint field, string? value);

        [DllImport("msi.dll")]
        public static extern uint MsiViewExecute(IntPtr view, IntPtr record);

        [DllImport("msi.dll")]
        public static extern uint MsiViewFetch(IntPtr view, out IntPtr record);

        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        public static extern uint MsiRecordGetString(IntPtr record, uint field, StringBuilder value, ref uint valueLength);

        [DllImport("msi.dll")]
        public static extern uint MsiCloseHandle(IntPtr handle);
    }
}
