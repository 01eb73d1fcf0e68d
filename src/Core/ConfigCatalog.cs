namespace DnsClient.Console.Core;

/// <summary>
/// Every configuration a user declared: the namespaces read from the configuration root, plus the
/// reference resolution that is specific to the cli — (namespace, name) addressing of zones and accounts.
/// When only one namespace declares a name, a plain reference names it. When several namespaces declare
/// the same name, the <c>default</c> namespace wins. Failing that, the plain reference is ambiguous and the
/// user must qualify it (<c>espace::nom</c>).
/// </summary>
public sealed class ConfigCatalog
{
    /// <summary>
    /// The configuration files a namespace directory may hold. A subdirectory holding at least one of
    /// them is a namespace. Finding them directly at the configuration root is reported, since they are
    /// ignored there.
    /// </summary>
    private static readonly string[] ConfigurationFiles = [AppConfigStore.FileName, CredentialStore.FileName, PolicyStore.FileName];

    /// <summary>
    /// Kept sorted at all times: every insertion is followed by Sort.
    /// </summary>
    private readonly List<ConfigNamespace> _namespaces;

    private ConfigCatalog(string root, List<ConfigNamespace> namespaces)
    {
        Root = root;
        _namespaces = namespaces;
    }

    /// <summary>The physical configuration root: one directory per namespace.</summary>
    public string Root { get; }

    /// <summary>Every namespace, the default one first, then the others by ordinal name.</summary>
    public IReadOnlyList<ConfigNamespace> Namespaces => _namespaces;

    /// <summary>
    /// Reads every namespace present under <paramref name="root"/> — every subdirectory holding at least
    /// one configuration file (<c>sessions</c> excluded: it is never a namespace).
    /// A missing root is an empty catalog. A root holding configuration files <b>directly</b> is not an
    /// error — those are simply not namespaces — but they are reported. When no namespace is found, a
    /// <c>.dns-client</c> directory below the working directory (the former location) is reported too,
    /// its files ignored: nothing is migrated automatically.
    /// </summary>
    public static ConfigCatalog Load(string root)
    {
        var namespaces = new List<ConfigNamespace>();

        if (Directory.Exists(root))
        {

            /* ----- LES ESPACES : CHAQUE SOUS-RÉPERTOIRE PORTANT UN FICHIER DE CONFIGURATION ----- */
            foreach (var directory in Directory.GetDirectories(root))
            {
                string name = Path.GetFileName(directory);

                // `sessions` is skipped whatever its case or content, so it can never become a
                // namespace.
                if (string.Equals(name, ConfigNamespace.SessionsDirectoryName, StringComparison.OrdinalIgnoreCase))
                    continue;

                // A subdirectory with none of the configuration files is ignored. The namespace
                // name is the directory name as found on disk.
                if (ConfigurationFiles.Any(file => File.Exists(Path.Combine(directory, file))))
                    namespaces.Add(new ConfigNamespace(name, directory));
            }

            /* ----- LES FICHIERS EN TROP À LA RACINE : SIGNALÉS, JAMAIS FUSIONNÉS ----- */
            var strayFiles = ConfigurationFiles.Where(file => File.Exists(Path.Combine(root, file))).ToList();

            if (strayFiles.Count > 0)
                Terminal.Diagnostic($"fichiers de configuration ignorés à la racine {root} : {string.Join(", ", strayFiles)} — " +
                                    $"les espaces de configuration sont ses sous-répertoires (ex. {Path.Combine(root, "default")}).");
        }

        // GetDirectories returns no guaranteed order. Sorting here puts default first and makes
        // every later "first match" stable.
        Sort(namespaces);

        var catalog = new ConfigCatalog(root, namespaces);

        /* ----- L'ANCIENNE CONFIGURATION HORS ARBRE : SIGNALÉE, JAMAIS FUSIONNÉE ----- */
        var legacyDirectory = Path.Combine(Environment.CurrentDirectory, ConfigDirectory.LegacyDirectoryName);

        // The legacy directory is checked only when no namespace was found, missing root included.
        // It is resolved from the current working directory, not the root.
        if (namespaces.Count == 0 && Directory.Exists(legacyDirectory))
            Terminal.Diagnostic($"ancienne configuration détectée dans {legacyDirectory} (ignorée) — déplacer config.json, credentials.json et policies.json " +
                                $"vers {Path.Combine(ConfigDirectory.LocalRoot, "default")} (sessions/ et journaux de debug vers {ConfigDirectory.LogRoot}).");

        return catalog;
    }

    /*****************************************************************************
     * @brief   Cherche un espace par son nom exact (sensible à la casse, comme
     *          tout ce qui touche aux noms de zones et de comptes).
     * @param   name: le nom de l'espace recherché.
     * @return  L'espace portant ce nom, ou null s'il n'existe pas.
     *****************************************************************************/
    public ConfigNamespace? Find(string name) => _namespaces.FirstOrDefault(ns => ns.Name == name);

    /*****************************************************************************
     * @brief   Trouve un espace par son nom, ou en crée un à la volée — c'est
     *          ainsi que les commandes qui écrivent font naître l'espace que le
     *          nom qualifié désigne. L'espace créé est ajouté au catalogue, qui
     *          reste trié.
     * @param   name: le nom de l'espace ; un nom invalide (ou le nom réservé
     *          <c>sessions</c>) est refusé.
     * @return  L'espace, récupéré ou nouvellement créé (la persistance de son
     *          contenu reste confiée à ses magasins).
     *****************************************************************************/
    public ConfigNamespace GetOrCreate(string name)
    {
        // Existing names are returned without validation. Only a new name must pass IsValidName.
        var existing = Find(name);

        if (existing is not null)
            return existing;

        if (!ConfigNamespace.IsValidName(name))
            throw new CliException(ExitCodes.UsageError, $"nom d'espace de configuration invalide : {name} (lettres, chiffres, `.`, `_`, `-`, premier caractère alphanumérique ; `{ConfigNamespace.SessionsDirectoryName}` est réservé).");

        // The namespace exists only in memory until one of its stores saves.
        var created = new ConfigNamespace(name, Path.Combine(Root, name));
        _namespaces.Add(created);
        // Re-sorting after the add keeps default first and the rest in ordinal order.
        Sort(_namespaces);

        return created;
    }

    /*****************************************************************************
     * @brief   Les paramètres par défaut globaux : ceux de l'espace
     *          <b>default</b> ; à défaut, ceux de l'unique espace lorsqu'il n'y
     *          en a qu'un ; sinon des paramètres par défaut vides.
     * @return  Les «application defaults» globaux — jamais null.
     *****************************************************************************/
    public AppDefaults GlobalDefaults => Find(ConfigNamespace.DefaultName)?.Defaults
                                         ?? (_namespaces.Count == 1 ? _namespaces[0].Defaults : new AppDefaults());

    /*****************************************************************************
     * @brief   Toutes les zones de tous les espaces, sous forme de triplets
     *          (espace, nom de la zone, zone), l'espace default d'abord puis les
     *          autres par ordre ordinal, chaque espace dans l'ordre
     *          ordinal de ses zones.
     * @return  L'énumération des zones déclarées, espaces compris.
     *****************************************************************************/
    public IEnumerable<(ConfigNamespace Namespace, string Name, ZoneConfig Zone)> AllZones() => _namespaces.SelectMany(ns
                => ns.Zones.OrderBy(entry => entry.Key, StringComparer.Ordinal).Select(entry => (ns, entry.Key, entry.Value)));

    /*****************************************************************************
     * @brief   Tous les comptes de tous les espaces, sous forme de triplets
     *          (espace, nom du compte, compte), l'espace default d'abord puis
     *          les autres par ordre ordinal, chaque espace dans l'ordre ordinal
     *          de ses comptes — le pendant d'AllZones().
     * @return  L'énumération des comptes déclarés, espaces compris.
     *****************************************************************************/
    public IEnumerable<(ConfigNamespace Namespace, string Name, AccountConfig Account)> AllAccounts()
        => _namespaces.SelectMany(ns => ns.Accounts.OrderBy(entry => entry.Key, StringComparer.Ordinal)
                                                   .Select(entry => (ns, entry.Key, entry.Value)));

    /*****************************************************************************
     * @brief   Résout une référence de zone saisie par l'utilisateur, selon la
     *          règle de TryResolveZone ; une zone inconnue est une erreur.
     * @param   reference: la référence telle que saisie.
     * @return  Le couple (espace propriétaire, nom de la zone).
     *****************************************************************************/
    public (ConfigNamespace Namespace, string Name) ResolveZone(string reference)
    {
        return TryResolveZone(reference) ?? throw new CliException(ExitCodes.ConfigurationError, $"zone inconnue : {reference} (voir `dns-client zone list`)");
    }

    /*****************************************************************************
     * @brief   Résout une référence de zone saisie par l'utilisateur : <c>nom</c>
     *          ou <c>espace::nom</c>. Une référence qualifiée est désambiguïsée
     *          par le nom de l'espace ; une référence plaine se résout partout
     *          où elle est déclarée — et si plusieurs espaces la déclarent,
     *          l'espace default l'emporte, sans quoi la résolution est refusée
     *          avec la liste des candidats qualifiés.
     * @param   reference: la référence telle que saisie.
     * @return  Le couple (espace propriétaire, nom de la zone) ou null si la zone est inconnue (sans lever
     *          d'exception).
     *****************************************************************************/
    public (ConfigNamespace Namespace, string Name)? TryResolveZone(string reference)
    {
        // A qualified reference never falls back. An unknown namespace or an unknown zone in it
        // both give null.
        QualifiedName parsed = QualifiedName.Parse(reference, "nom de zone");

        if (parsed.IsQualified)
        {
            var ns = Find(parsed.Namespace!);

            // `!= true` also covers a null namespace.
            if (ns?.Zones.ContainsKey(parsed.Name) != true)
                return null;

            return (ns, parsed.Name);
        }

        var declaring = _namespaces.Where(ns => ns.Zones.ContainsKey(parsed.Name)).ToList();

        // Null means unknown only. An ambiguous plain name still throws from PickAmong.
        return declaring.Count == 0 ? null : (PickAmong(declaring, parsed.Name, "zone ambiguë", "déclarée"), parsed.Name);
    }

    /*****************************************************************************
     * @brief   Résout une référence de compte saisie par l'utilisateur, selon la
     *          règle de TryResolveAccount ; un compte inconnu est une erreur.
     * @param   reference: la référence telle que saisie.
     * @return  Le couple (espace propriétaire, nom du compte).
     *****************************************************************************/
    public (ConfigNamespace Namespace, string Name) ResolveAccount(string reference)
    {
        return TryResolveAccount(reference) ?? throw new CliException(ExitCodes.ConfigurationError, $"compte inconnu : {reference} (voir `dns-client account list`)");
    }

    /*****************************************************************************
     * @brief   Résout une référence de compte saisie par l'utilisateur : <c>nom</c>
     *          ou <c>espace::nom</c>, même règle que TryResolveZone (espace
     *          default d'abord si déclaré dans plusieurs espaces).
     * @param   reference: la référence telle que saisie.
     * @return  Le couple (espace propriétaire, nom du compte) ou null si le compte est inconnu (sans
     *          lever d'exception).
     *****************************************************************************/
    public (ConfigNamespace Namespace, string Name)? TryResolveAccount(string reference)
    {
        QualifiedName parsed = QualifiedName.Parse(reference, "nom de compte");

        if (parsed.IsQualified)
        {
            var ns = Find(parsed.Namespace!);

            if (ns?.Accounts.ContainsKey(parsed.Name) != true)
                return null;

            return (ns, parsed.Name);
        }

        var declaring = _namespaces.Where(ns => ns.Accounts.ContainsKey(parsed.Name)).ToList();

        return declaring.Count == 0 ? null : (PickAmong(declaring, parsed.Name, "compte ambigu", "déclaré"), parsed.Name);
    }

    /*****************************************************************************
     * @brief   La résolution utilisée par les commandes qui écrivent : une
     *          référence inconnue partout ne fait pas échouer l'écriture — elle
     *          désigne l'espace nommé en qualifiant, ou l'espace <c>default</c>
     *          sans qualification, espace créé au passage si besoin.
     *
     *          Une référence plaine déclarée dans plusieurs espaces se tranche
     *          comme en lecture (l'espace default l'emporte, sinon elle reste
     *          ambiguë).
     * @param   reference: la référence telle que saisie.
     * @return  Le couple (espace propriétaire, nom du compte).
     *****************************************************************************/
    public (ConfigNamespace Namespace, string Name) ResolveAccountForWrite(string reference)
    {
        QualifiedName parsed = QualifiedName.Parse(reference, "nom de compte");

        // Writing to a qualified reference creates that namespace if needed, which subjects its
        // name to IsValidName.
        if (parsed.IsQualified)
            return (GetOrCreate(parsed.Namespace!), parsed.Name);

        var declaring = _namespaces.Where(ns => ns.Accounts.ContainsKey(parsed.Name)).ToList();

        if (declaring.Count == 0)
            return (GetOrCreate(ConfigNamespace.DefaultName), parsed.Name);

        return (PickAmong(declaring, parsed.Name, "compte ambigu", "déclaré"), parsed.Name);
    }

    /*****************************************************************************
     * @brief   La résolution de l'espace d'une portée de politique : le nom
     *          qualifié désigne l'espace à créer ou à réutiliser ; le nom plain
     *          se range dans l'espace dont une zone déclarée correspond au motif
     *          de la portée — et à défaut dans default. Plusieurs espaces
     *          candidats se tranchent comme pour les zones.
     * @param   reference: la référence telle que saisie.
     * @return  Le couple (espace porteur de la politique, nom de la zone
     *          visée).
     *****************************************************************************/
    public (ConfigNamespace Namespace, string Name) ResolvePolicyScope(string reference)
    {
        QualifiedName parsed = QualifiedName.Parse(reference, "zone de la règle");

        if (parsed.IsQualified)
            return (GetOrCreate(parsed.Namespace!), parsed.Name);

        // Candidates are namespaces where at least one declared zone name satisfies GlobMatcher
        // with the reference, so one reference can select several namespaces.
        var declaring = _namespaces.Where(ns => ns.Zones.Keys.Any(name => GlobMatcher.IsMatch(parsed.Name, name))).ToList();

        if (declaring.Count == 0)
            return (GetOrCreate(ConfigNamespace.DefaultName), parsed.Name);

        return (PickAmong(declaring, parsed.Name, "zone ambiguë", "déclarée"), parsed.Name);
    }

    /*****************************************************************************
     * @brief   Le tranchage d'une référence commune à plusieurs espaces : un
     *          seul candidat l'emporte d'office ; avec plusieurs, l'espace
     *          default l'emporte s'il en est ; à défaut la référence reste
     *          ambiguë — avec la liste des candidats sous forme de référence
     *          qualifiée.
     * @param   candidates: les espaces candidats.
     * @param   name: la référence plaine en cours de résolution.
     * @param   ambiguousLabel: le libellé de l'erreur d'ambiguïté.
     * @param   declaredLabel: le participe accordé au genre de l'objet.
     * @return  L'espace choisi.
     *****************************************************************************/
    private static ConfigNamespace PickAmong(IReadOnlyList<ConfigNamespace> candidates, string name, string ambiguousLabel, string declaredLabel)
    {
        // A single candidate wins even when it is not default.
        if (candidates.Count == 1)
            return candidates[0];

        var fallback = candidates.FirstOrDefault(ns => ns.IsDefault);

        if (fallback is not null)
            return fallback;

        // Ambiguity is a ConfigurationError. Candidates are listed qualified, in catalog order,
        // since every caller filters the sorted list.
        throw new CliException(ExitCodes.ConfigurationError, $"{ambiguousLabel} : {name} est {declaredLabel} dans plusieurs espaces de configuration sans espace default — " +
                                                             $"préciser l'espace ({string.Join(" ou ", candidates.Select(ns => ns.Qualify(name)))}).");
    }

    /*****************************************************************************
     * @brief   L'ordre des espaces : l'espace default d'abord, puis les autres
     *          par ordre ordinal de leur nom — stable d'une exécution à l'autre.
     * @param   namespaces: les espaces, triés in place.
     *****************************************************************************/
    private static void Sort(List<ConfigNamespace> namespaces)
        => namespaces.Sort((left, right) => left.IsDefault != right.IsDefault ? left.IsDefault ? -1 : 1 : string.CompareOrdinal(left.Name, right.Name));
}
