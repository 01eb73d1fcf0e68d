namespace DnsClient.Console.Core;

/// <summary>
/// Where the tool's own configuration lives: a directory named <b>.conf</b> holding a subdirectory named
/// <b>dns-client</b>. The active tree is selected in precedence order: an explicit <c>--config-dir</c>
/// (pointing AT the <c>dns-client</c> directory), then the <c>DNSCLIENT_HOME</c> environment variable,
/// then the local tree (below the working directory) or, when only it exists, the user's home tree.
/// Explicit paths are expanded ('~') and made absolute against the working directory. The debug journal
/// is the one exception: it always lives below the working directory (see LogRoot).
/// </summary>
public static class ConfigDirectory
{
    /// <summary>
    /// The environment variable selecting the configuration directory explicitly (--config-dir wins
    /// over it, which itself wins over the home and local fallbacks alike).
    /// </summary>
    public const string EnvironmentVariable = "DNSCLIENT_HOME";

    /// <summary>
    /// The parent directory of the tool's configuration tree — one ".conf" directory holding one
    /// directory per tool (ToolName).
    /// </summary>
    public const string ConfDirectoryName = ".conf";

    /// <summary>The tool's directory below ConfDirectoryName — the root of one configuration tree.</summary>
    public const string ToolName = "dns-client";

    /// <summary>
    /// The former name of the configuration directory (.dns-client) — reported when found, never migrated.
    /// </summary>
    public const string LegacyDirectoryName = ".dns-client";

    /// <summary>
    /// The directory below the working directory holding the debug journal, in its own
    /// ".log/dns-client" tree — never below the selected configuration tree (see LogRoot).
    /// </summary>
    public const string LogDirectoryName = ".log";

    /// <summary>The configuration tree below the working directory (the local one — and the default location).</summary>
    public static string LocalRoot => Path.Combine(Environment.CurrentDirectory, ConfDirectoryName, ToolName);

    /// <summary>The configuration tree below the user's home directory (the global fallback).</summary>
    public static string HomeRoot => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ConfDirectoryName, ToolName);

    /// <summary>Where the active configuration tree (root of the configuration namespaces) lives — Local until Resolve() picks another one.</summary>
    public static string Root { get; private set; } = LocalRoot;

    /// <summary>Where the active configuration tree came from — ConfigRootSourceEnum.Local until Resolve()
    /// picks another one.</summary>
    public static ConfigRootSourceEnum Source { get; private set; } = ConfigRootSourceEnum.Local;

    /*****************************************************************************
    * @brief   Picks — and makes absolute — the active configuration-tree root, in precedence order:
    *          an explicit --config-dir (the override proper), then the environment variable, then, in
    *          their absence, the local tree (the default) or, when only it exists, the home tree (see
    *          HomeRoot). Records the root and its source.
    * @param   overrideDirectory: --config-dir, or null/blank when the flag is absent.
    * @return  The absolute root of the active configuration tree.
    *****************************************************************************/
    public static string Resolve(string? overrideDirectory)
    {
        /* ----- LE CHEMIN EXPLICITE, RENDU ABSOLU (~ EST DÉVELOPPÉ) ----- */
        if (!string.IsNullOrWhiteSpace(overrideDirectory))
        {
            // An explicit --config-dir wins outright, so neither the environment variable nor the
            // existence of the local or home tree is consulted. A null, empty or whitespace-only
            // value counts as an absent flag.
            Source = ConfigRootSourceEnum.Override;
            // '~' is expanded first because GetFullPath would treat it as an ordinary directory
            // name. A relative result is anchored to the working directory at this moment, e.g.
            // "cfg" run from /work gives /work/cfg.
            Root = Path.GetFullPath(ExpandHome(overrideDirectory));
            return Root;
        }

        var fromEnvironment = Environment.GetEnvironmentVariable(EnvironmentVariable);

        // A variable that is set but blank is ignored, just like an unset one, and resolution
        // falls through to the trees.
        if (!string.IsNullOrWhiteSpace(fromEnvironment))
        {
            Source = ConfigRootSourceEnum.Environment;
            Root = Path.GetFullPath(ExpandHome(fromEnvironment));
            return Root;
        }

        // Home is used only when the local tree is missing and the home tree exists. When neither
        // exists, the local tree is returned, so a first save creates it below the working
        // directory.
        if (!Directory.Exists(LocalRoot) && Directory.Exists(HomeRoot))
        {
            /*
             * IL N'Y A PAS D'ARBRE LOCAL, MAIS IL Y A UN ARBRE DANS LE RÉPERTOIRE UTILISATEUR : ON
             * UTILISE LE DEUXIÈME CHOIX. UN ARBRE LOCAL, LUI, L'EMPORTE TOUJOURS SUR L'ARBRE GLOBAL ;
             * LA VARIABLE D'ENVIRONNEMENT ET --config-dir CI-DESSUS L'EMPORTENT DÉJÀ SUR LES DEUX.
             */
            Source = ConfigRootSourceEnum.Home;
            // HomeRoot is built from the profile folder, which is taken as already absolute, so it
            // is not passed through GetFullPath.
            Root = HomeRoot;
            return Root;
        }

        Source = ConfigRootSourceEnum.Local;
        // Root stores the path computed now. Unlike LogRoot, it does not follow a later change of
        // the working directory.
        Root = LocalRoot;
        return Root;
    }

    /*****************************************************************************
    * @brief   Where the debug journal lives (dns-debug-<YYYY-MM-DD>.log, one file per day) — the
    *          working directory's own ".log" tree (see LogDirectoryName), never below the selected
    *          configuration tree. It follows the current working directory.
    *****************************************************************************/
    public static string LogRoot => Path.Combine(Environment.CurrentDirectory, LogDirectoryName, ToolName);

    /// <summary>
    /// The active tree's origin, for diagnostics.
    /// </summary>
    public static string SourceLabel => Source switch
    {
        ConfigRootSourceEnum.Override => "--config-dir",
        ConfigRootSourceEnum.Environment => EnvironmentVariable,
        ConfigRootSourceEnum.Home => "profil utilisateur",
        _ => "local",
    };

    /*****************************************************************************
     * @brief   Expands a leading '~' ('~', '~/…' or '~\…') to the user's profile directory.
     * @param   path: the raw path, as typed or as it appears in the environment.
     * @return  The expanded path, or path unchanged when it has no home prefix.
     *****************************************************************************/
    public static string ExpandHome(string path)
    {
        // Only a bare "~" or a "~/" or "~\" prefix is expanded. Forms such as "~user/x" are
        // returned unchanged and are later resolved as a relative path.
        if (path == "~")
            return Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

        // path[2..] drops the two-character prefix, so "~/a/b" becomes Path.Combine(profile,
        // "a/b").
        if (path.StartsWith("~/", StringComparison.Ordinal) || path.StartsWith("~\\", StringComparison.Ordinal))
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), path[2..]);

        return path;
    }
}
