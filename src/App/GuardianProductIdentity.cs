/*
 * Derives a build's release and installation identity from assembly metadata and uses it to name
 * per-edition resources and to gate update and account traffic. StoreEdition parses the optional
 * store id. InstallationIdentity combines that id with the edition to produce folder, service,
 * mutex, registry and firewall names. ReleaseIdentity adds update keys, endpoints and validation
 * on top. Each class exposes a static Current built once from the executing assembly, and invalid
 * or duplicate metadata throws during that construction. UpdateRequest, VerificationKey,
 * ValidateFeed and ValidateManifest each call EnsureUpdateChannel first, so an unprovisioned store
 * build throws before any request is built or any check runs.
 */
namespace PhoenixGuardian.App
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Net.Mail;
    using System.Reflection;
    using System.Security.Cryptography;
    using System.Text;
    using System.Text.Json;
    using System.Text.Json.Nodes;
    using System.Text.RegularExpressions;
    using System.Xml.Linq;

    /// <summary>
    /// Immutable and built only through Create, which normalizes the store id through
    /// InstallationIdentity. StoreId is therefore "" when there is no store, never null, and both
    /// keys default to "".
    /// </summary>
    public sealed class ReleaseIdentity
    {
        public string Edition { get; }
        public string StoreId { get; }
        /// <summary>
        /// Non-store builds are always enabled, while a store build also needs a non-blank store
        /// key. For example, storeId "evdarex" with an empty store key gives false, and every
        /// update helper then throws in EnsureUpdateChannel.
        /// </summary>
        public bool AutomaticUpdatesEnabled
        {
            get { return StoreId.Length == 0 || !string.IsNullOrWhiteSpace(_storePublicKey); }
        }
        public bool RequiresFullInstaller
        {
            // Store builds take only full installers; ValidateStoreManifestPolicy enforces the
            // same rule on manifests.
            get { return StoreId.Length != 0; }
        }
        public string StoreUpdateEndpoint
        {
            // Only the evdarex store has a dedicated update endpoint; every other identity gets
            // null.
            get { return StoreId == "evdarex"
                ? "https://guardian-ir.example/iran/store/evdarex/update"
                : null; }
        }
        public bool IsRegional
        {
            // Create admits only legacy, iran and global, so regional means iran or global.
            get { return Edition != "legacy"; }
        }
        public string UserDataFolder
        {
            // Goes back through InstallationIdentity so that folder naming lives in one place.
            // These values already passed Create, so this call does not throw.
            get { return InstallationIdentity.Create(Edition, StoreId).FolderName; }
        }
        public string TokenProtectionPurpose
        {
            // The store check comes first. Store builds are always edition iran, so they get their
            // own purpose instead of the generic one, which keeps protected tokens separate per
            // identity.
            get
            {
                if (StoreId == "evdarex") return "PhoenixGuardian.EVDAREX.DeviceToken.v1";
                if (Edition == "global") return "PhoenixGuardian.Global.DeviceToken.v1";
                return "PhoenixGuardian.DeviceToken.v1";
            }
        }
        public string AccountEndpoint
        {
            get
            {
                // Legacy builds have no account endpoint and get null.
                switch (Edition)
                {
                    case "iran": return "https://guardian-ir.example/iran/agent/api";
                    case "global": return "https://guardian-global.example/global/agent/api";
                    default: return null;
                }
            }
        }
        public string AgentEndpoint
        {
            get
            {
                // Both regional editions share one agent URL; legacy gets null.
                switch (Edition)
                {
                    case "iran": return "https://bot.guardian-global.example/Phoenix%20Main/agent_api.php";
                    case "global": return "https://bot.guardian-global.example/Phoenix%20Main/agent_api.php";
                    default: return null;
                }
            }
        }
        /// <summary>
        /// Legacy accepts any URL, including null. Regional builds need an exact ordinal match with
        /// the endpoint for the role, so even an added trailing slash is refused.
        /// </summary>
        public bool AllowsEndpoint(bool accountRole, string url)
        {
            if (!IsRegional) return true;
            return accountRole ? url == AccountEndpoint : url == AgentEndpoint;
        }
        public string RequestLanguage(string uiLanguage)
        {
            // Global always sends English, whatever the UI shows.
            return Edition == "global" ? "en" : uiLanguage;
        }
        /// <summary>
        /// Legacy passes the JSON through untouched. Regional builds check the version first, using
        /// the canonical rule for store builds and the 1.16+ rule otherwise. Then they require a
        /// JSON object and stamp edition, app_version and channel, overwriting any values the
        /// caller sent.
        /// </summary>
        public string AccountRequest(string json, string currentVersion)
        {
            if (!IsRegional) return json;
            if (StoreId.Length == 0)
            {
                ValidateVersion(currentVersion);
            }
            else
            {
                ValidateStoreVersion(currentVersion);
            }
            var node = JsonNode.Parse(json) as JsonObject
                ?? throw new InvalidOperationException("Account request must be a JSON object.");
            node["edition"] = Edition;
            node["app_version"] = currentVersion;
            node["channel"] = "stable";
            if (Edition == "global" && node["action"]?.GetValue<string>() is
                "login_start" or "login_verify" or "login_password" &&
                node["phone"] is not null)
            {
                node["email"] = node["phone"]!.GetValue<string>();
                node.Remove("phone");
            }
            return node.ToJsonString();
        }

        /// <summary>
        /// Built once, on first access, from the executing assembly; bad metadata makes type
        /// initialization fail.
        /// </summary>
        public static ReleaseIdentity Current { get; } =
            FromAssembly(Assembly.GetExecutingAssembly());

        public string StagingFolder
        {
            get
            {
                // Each identity stages downloads in its own folder: update-evdarex, update-global,
                // update-iran, or update for legacy.
                if (StoreId == "evdarex") return "update-evdarex";
                if (Edition == "global") return "update-global";
                return IsRegional ? "update-iran" : "update";
            }
        }

        private readonly string _publicKey;
        private readonly string _storePublicKey;
        private ReleaseIdentity(string edition, string publicKey,
            string storeId, string storePublicKey)
        {
            Edition = edition;
            StoreId = storeId;
            _publicKey = publicKey;
            _storePublicKey = storePublicKey;
        }

        /// <summary>
        /// A null or empty edition becomes legacy and unknown editions throw. The store id is
        /// checked by InstallationIdentity, which allows only evdarex and only with iran, and its
        /// normalized form is what gets stored.
        /// </summary>
        public static ReleaseIdentity Create(string edition, string publicKey = null,
            string storeId = null, string storePublicKey = null)
        {
            if (string.IsNullOrEmpty(edition)) edition = "legacy";
            if (edition != "legacy" && edition != "iran" && edition != "global")
                throw new InvalidOperationException("Unsupported build edition.");
            var installation = InstallationIdentity.Create(edition, storeId);
            return new ReleaseIdentity(edition, publicKey ?? "", installation.StoreId, storePublicKey ?? "");
        }

        internal static ReleaseIdentity FromAssembly(Assembly assembly)
        {
            // The local Metadata function throws on a repeated key instead of picking one value
            // silently; a missing key yields null.
            var metadata = assembly.GetCustomAttributes<AssemblyMetadataAttribute>().ToArray();
            string Metadata(string name)
            {
                var values = metadata.Where(x => x.Key == name).ToArray();
                if (values.Length > 1) throw new InvalidOperationException("Duplicate release identity metadata.");
                return values.FirstOrDefault()?.Value;
            }
            // Keys are stored as Base64 of UTF-8 XML text; malformed Base64 makes
            // Convert.FromBase64String throw a FormatException.
            var encoded = Metadata("GuardianUpdatePublicKeyBase64");
            var publicKey = string.IsNullOrEmpty(encoded)
                ? "" : Encoding.UTF8.GetString(Convert.FromBase64String(encoded));
            var encodedStore = Metadata("GuardianStoreUpdatePublicKeyBase64");
            var storePublicKey = string.IsNullOrEmpty(encodedStore)
                ? "" : Encoding.UTF8.GetString(Convert.FromBase64String(encodedStore));
            return Create(Metadata("GuardianEdition"), publicKey,
                Metadata("GuardianStoreEdition"), storePublicKey);
        }

        /// <summary>
        /// Legacy sends only the action. Regional builds add edition, version and channel, and
        /// store builds also add edition_store. The anonymous-type property names become the JSON
        /// field names as written.
        /// </summary>
        public string UpdateRequest(string currentVersion)
        {
            EnsureUpdateChannel();
            if (!IsRegional) return "{\"action\":\"update_info\"}";
            if (StoreId.Length != 0)
            {
                ValidateStoreVersion(currentVersion);
                return JsonSerializer.Serialize(new
                {
                    action = "update_info",
                    edition = Edition,
                    edition_store = StoreId,
                    app_version = currentVersion,
                    channel = "stable"
                });
            }
            ValidateVersion(currentVersion);
            return JsonSerializer.Serialize(new
            {
                action = "update_info",
                edition = Edition,
                app_version = currentVersion,
                channel = "stable"
            });
        }

        /// <summary>
        /// Store builds use only the store key. Other builds use their own key, and iran or legacy
        /// builds with a blank own key fall back to legacyIranKey. A global build without its own
        /// key throws.
        /// </summary>
        public string VerificationKey(string legacyIranKey)
        {
            EnsureUpdateChannel();
            const string RetiredIranKeyFingerprint =
                "32df60830705247804c57d0988f497a08cdc5baedef5ff4bc7a02fc977574165";
            var key = StoreId.Length != 0 ? _storePublicKey
                : (string.IsNullOrWhiteSpace(_publicKey) && Edition != "global"
                    ? legacyIranKey : _publicKey);
            if (string.IsNullOrWhiteSpace(key))
                throw new InvalidOperationException(
                    "The build requires its own trusted update public key.");
            // XElement.Parse throws on malformed XML. The shape check allows only an RSAKeyValue
            // root with exactly one Modulus and one Exponent, so XML that also carries private
            // parameters is refused before loading.
            var xml = XElement.Parse(key);
            if (xml.Name != "RSAKeyValue" || xml.Elements().Any(e => e.Name != "Modulus" &&
                    e.Name != "Exponent") || xml.Elements("Modulus").Count() != 1 ||
                xml.Elements("Exponent").Count() != 1)
                throw new InvalidOperationException(
                    "Update metadata must contain only the public RSA key.");
            using var rsa = RSA.Create();
            rsa.FromXmlString(key);
            // Keys under 2048 bits are refused.
            if (rsa.KeySize < 2048)
                throw new InvalidOperationException("Update signing key is too small.");
            // The fingerprint is taken over the re-exported public XML, so whitespace or element
            // order in the input does not change it. The comparison ignores case because
            // ToHexString emits uppercase.
            var fingerprint = Convert.ToHexString(
                SHA256.HashData(Encoding.UTF8.GetBytes(rsa.ToXmlString(false))));
            if (fingerprint.Equals(RetiredIranKeyFingerprint,
                StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException(
                    "The exposed update signing key is retired.");
            // Global and store builds must not trust the legacy key, so modulus and exponent bytes
            // are compared. On this path legacyIranKey must be a valid RSA XML key, or
            // FromXmlString throws.
            if (Edition == "global" || StoreId.Length != 0)
            {
                using var main = RSA.Create();
                main.FromXmlString(legacyIranKey);
                var current = rsa.ExportParameters(false);
                var legacy = main.ExportParameters(false);
                if (current.Modulus.SequenceEqual(legacy.Modulus) &&
                    current.Exponent.SequenceEqual(legacy.Exponent))
                    throw new InvalidOperationException(StoreId.Length != 0
                        ? "EVDAREX must not reuse the main Iran update trust key."
                        : "Global must not reuse the Iran update trust key.");
            }
            // When a regional key is also present, the store key must differ from it.
            if (StoreId.Length != 0 && !string.IsNullOrWhiteSpace(_publicKey))
            {
                using var regional = RSA.Create();
                regional.FromXmlString(_publicKey);
                var store = rsa.ExportParameters(false);
                var trusted = regional.ExportParameters(false);
                if (store.Modulus.SequenceEqual(trusted.Modulus) &&
                    store.Exponent.SequenceEqual(trusted.Exponent))
                    throw new InvalidOperationException(
                        "EVDAREX must have a separate update trust key.");
            }
            // Returns the key text as supplied, not the re-exported form.
            return key;
        }

        public void ValidateFeed(string edition, string channel, string version,
            string url, string manifestHash, string storeEdition = null)
        {
            EnsureUpdateChannel();
            // Legacy builds skip every feed check.
            if (!IsRegional) return;
            ValidateIdentity(edition, channel, storeEdition);
            // A null version returns after the edition and channel check, so no URL or hash check
            // runs.
            if (version == null) return;
            if (StoreId.Length != 0) ValidateStoreVersion(version);
            else ValidateVersion(version);
            // Expected origin, traced: iran non-store 1.16.0 gives the iran host plus
            // "/storage/appreleases/1.16.0/"; store 2.0.1 gives
            // ".../appreleases/store/evdarex/2.0.1/". The match is exact, including the trailing
            // slash.
            var storageHost = Edition == "iran"
                ? "https://downloads.guardian-ir.example"
                : "https://downloads.guardian-global.example";
            var storePath = StoreId.Length == 0 ? "" : "store/" + StoreId + "/";
            // The hash must be exactly 64 hex characters. \A and \z anchor the whole string, so a
            // trailing newline fails where $ would let it through.
            if (url != storageHost + "/storage/appreleases/" + storePath + version + "/" ||
                manifestHash == null || !Regex.IsMatch(manifestHash, "\\A[0-9a-fA-F]{64}\\z"))
                throw new InvalidOperationException(
                    "Invalid regional update origin or manifest hash.");
        }

        public void ValidateManifest(int schema, string edition, string channel,
            string version, string expectedVersion, string storeEdition = null)
        {
            EnsureUpdateChannel();
            if (!IsRegional) return;
            ValidateIdentity(edition, channel, storeEdition);
            if (StoreId.Length != 0) ValidateStoreVersion(version);
            else ValidateVersion(version);
            // Only schema 1 is accepted, and the signed version must equal the feed's version as
            // an ordinal string.
            if (schema != 1 || version != expectedVersion)
                throw new InvalidOperationException(
                    "Signed manifest version does not match the feed.");
        }

        private void ValidateIdentity(string edition, string channel, string storeEdition)
        {
            // The channel must always be stable.
            if (edition != Edition || channel != "stable")
                throw new InvalidOperationException(
                    "Update belongs to a different edition or channel.");
            // A store build needs its exact store id. A non-store build accepts only a null or
            // empty storeEdition.
            if (StoreId.Length != 0 ? storeEdition != StoreId : storeEdition != null &&
                storeEdition.Length != 0)
                throw new InvalidOperationException(
                    "Update belongs to a different store SKU.");
        }

        public void ValidateStoreInstaller(string name, long size, string hash, string version)
        {
            // A no-op for non-store builds; it does not call EnsureUpdateChannel.
            if (StoreId.Length == 0) return;
            ValidateStoreVersion(version);
            // For version 2.0.1 the only accepted name is PhoenixGuardianEVDAREXSetup2.0.1.exe.
            // The size must be positive and the hash 64 hex characters.
            if (name != "PhoenixGuardianEVDAREXSetup" + version + ".exe" || size <= 0 ||
                hash == null || !System.Text.RegularExpressions.Regex.IsMatch(hash, "\\A[0-9a-fA-F]{64}\\z"))
                throw new InvalidOperationException("Invalid signed store installer entry.");
        }

        public void ValidateStoreManifestPolicy(bool requireFull, int fileCount)
        {
            // Store builds need requireFull set and zero delta files; any other build passes.
            if (StoreId.Length != 0 && (!requireFull || fileCount != 0))
                throw new InvalidOperationException(
                    "Store updates require a full-only installer manifest with no delta files.");
        }

        private void EnsureUpdateChannel()
        {
            if (!AutomaticUpdatesEnabled)
                throw new InvalidOperationException(
                    "The store update channel has not been provisioned. Main-edition updates are not permitted.");
        }

        /// <summary>
        /// Three numeric parts of one to four digits each, and at least 1.16.0. Version compares
        /// parts numerically, so 1.9.5 fails as lower than 1.16, and "1.16" fails the regex.
        /// Leading zeros pass, since "1.016.0" parses to 1.16.0.
        /// </summary>
        private static void ValidateVersion(string version)
        {
            if (version == null || !Regex.IsMatch(version, @"\A[0-9]{1,4}\.[0-9]{1,4}\.[0-9]{1,4}\z") ||
                !Version.TryParse(version, out var parsed) || parsed < new Version(1, 16, 0))
                throw new InvalidOperationException(
                    "Regional releases require a 1.16+ three-component version.");
        }

        private static void ValidateStoreVersion(string version)
        {
            // No minimum applies, but the text must round-trip through Version. "2.0.01" parses to
            // 2.0.1 and is therefore rejected.
            if (version == null || !Regex.IsMatch(version, @"\A[0-9]{1,4}\.[0-9]{1,4}\.[0-9]{1,4}\z") ||
                !Version.TryParse(version, out var parsed) || parsed.ToString() != version)
                throw new InvalidOperationException(
                    "Store releases require a canonical three-component source version.");
        }
    }

    /// <summary>
    /// Names every per-install resource from the edition and store, so legacy or iran, global and
    /// store installs get distinct folders, services, mutexes and firewall prefixes. A store always
    /// implies edition iran.
    /// </summary>
    public sealed class InstallationIdentity
    {
        public string Edition { get; }
        public StoreEdition Store { get; }
        public string StoreId { get { return Store.BrandId; } }
        public bool IsStore { get { return Store.IsStore; } }
        public bool IsGlobal { get { return Edition == "global"; } }
        /// <summary>
        /// Also feeds StartupValue, UserRegistryKey, UninstallRegistryKey and
        /// ReleaseIdentity.UserDataFolder, so changing it moves all of them.
        /// </summary>
        public string FolderName
        {
            get
            {
                if (IsStore) return "PhoenixGuardianEVDAREX";
                return IsGlobal ? "PhoenixGuardianGlobal" : "PhoenixGuardian";
            }
        }
        public string DisplayName
        {
            get
            {
                if (IsStore) return "Phoenix Guardian EVDAREX Edition";
                return IsGlobal ? "Phoenix Guardian Global" : "Phoenix Guardian";
            }
        }
        public string ServiceName
        {
            get
            {
                if (IsStore) return "PhoenixGuardianEVDAREXNetworkHelper";
                return IsGlobal ? "PhoenixGuardianGlobalNetworkHelper" : "PhoenixGuardianNetworkHelper";
            }
        }
        public string ServiceDisplayName { get { return DisplayName + " Network Helper"; } }
        /// <summary>
        /// The pipe shares the service name.
        /// </summary>
        public string PipeName { get { return ServiceName; } }
        public string AppMutex
        {
            get
            {
                if (IsStore) return "PhoenixGuardian.EVDAREX.App.SingleInstance";
                return IsGlobal ? "PhoenixGuardian.Global.App.SingleInstance"
                    : "PhoenixGuardian.App.SingleInstance";
            }
        }
        public string OwnershipMarker
        {
            // Examples: "iran" for legacy and Iran builds, "global" for global, and
            // "iran:evdarex" for the store build.
            get { return (IsGlobal ? "global" : "iran") + (IsStore ? ":" + StoreId : ""); }
        }
        /// <summary>
        /// Every edition uses this one name in the Windows Global namespace, so setups of different
        /// editions contend for a single mutex.
        /// </summary>
        public string SetupMutex { get { return @"Global\PhoenixGuardianSetup"; } }
        public string StartupValue { get { return FolderName; } }
        public string UserRegistryKey { get { return @"Software\" + FolderName; } }
        public string FirewallPrefix
        {
            get
            {
                if (IsStore) return "PhoenixGuardianEVDAREX_GM_";
                return IsGlobal ? "PhoenixGuardianGlobal_GM_" : "PhoenixGuardian_GM_";
            }
        }
        /// <summary>
        /// Legacy and iran both default to fa.
        /// </summary>
        public string DefaultLanguage { get { return IsGlobal ? "en" : "fa"; } }

        /// <summary>
        /// Global hides any action that begins with "ref" (an ordinal, case-sensitive test) and the
        /// four listed sh actions.
        /// </summary>
        public bool IsUnavailableAction(string action)
        {
            return IsGlobal && (action.StartsWith("ref", StringComparison.Ordinal) ||
                action is "shBuy" or "shPay" or "shCode" or "shWq");
        }

        public string ResolveLanguage(string requested)
        {
            // The result is only ever en or fa: global forces en, and other builds get fa unless
            // the request is exactly "en".
            return IsGlobal || requested == "en" ? "en" : "fa";
        }

        public static string NormalizeEmail(string raw)
        {
            var email = raw.Trim();
            if (email.Length > 254 || email.Any(char.IsControl) ||
                !MailAddress.TryCreate(email, out var parsed) ||
                parsed.Address != email || !email.Contains('@')) return null;
            return email;
        }

        public string UninstallRegistryKey
        {
            get
            {
                return @"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + FolderName;
            }
        }

        public static InstallationIdentity Current { get; } = FromAssembly(Assembly.GetExecutingAssembly());

        /// <summary>
        /// The marker is trimmed and any mismatch throws for every edition. A missing marker is
        /// fatal only for an existing global or store installation; legacy and iran tolerate it.
        /// </summary>
        public void ValidateOwnershipMarker(string marker, bool existingInstallation)
        {
            if (marker != null && marker.Trim() != OwnershipMarker)
                throw new InvalidOperationException(
                    "This folder belongs to another Guardian edition.");
            if (marker == null && (IsGlobal || IsStore) && existingInstallation)
                throw new InvalidOperationException(
                    "The installation ownership marker is missing. This folder will not be modified.");
        }

        private InstallationIdentity(string edition, StoreEdition store)
        {
            Edition = edition;
            Store = store;
        }

        /// <summary>
        /// Create("global", "evdarex") throws because stores require iran; a null or empty edition
        /// becomes legacy.
        /// </summary>
        public static InstallationIdentity Create(string edition, string storeId = null)
        {
            if (string.IsNullOrEmpty(edition)) edition = "legacy";
            if (edition != "legacy" && edition != "iran" && edition != "global")
                throw new InvalidOperationException("Unsupported installation edition.");
            var store = StoreEdition.Create(storeId);
            if (store.IsStore && edition != "iran")
                throw new InvalidOperationException("Store editions require the Iran installation identity.");
            return new InstallationIdentity(edition, store);
        }
        /// <summary>
        /// Reads only GuardianEdition and reuses StoreEdition.FromAssembly, so both keys follow the
        /// same duplicate rule.
        /// </summary>
        private static InstallationIdentity FromAssembly(Assembly assembly)
        {
            var metadata = assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
                .Where(x => x.Key == "GuardianEdition").ToArray();
            if (metadata.Length > 1) throw new InvalidOperationException("Duplicate installation edition.");
            return Create(metadata.FirstOrDefault()?.Value, StoreEdition.FromAssembly(assembly).BrandId);
        }
    }

    /// <summary>
    /// The static members all read Current, that is, the running build's store.
    /// </summary>
    public sealed class StoreEdition
    {
        public static string Id { get { return Current.BrandId; } }
        public static bool IsEvdarex { get { return Current.IsEvdarexEdition; } }
        public static string DataFolder { get { return IsEvdarex ? "PhoenixGuardianEVDAREX" : "PhoenixGuardian"; } }
        public static string RuntimeName(string mainName) { return IsEvdarex ? mainName + "EVDAREX" : mainName; }

        public string BrandId { get; }
        public bool IsStore { get { return BrandId.Length != 0; } }
        public bool IsEvdarexEdition { get { return BrandId == "evdarex"; } }
        public string DefaultUiTheme { get { return IsEvdarexEdition ? "evdarex" : "dark"; } }
        /// <summary>
        /// Here only non-store builds count as update-enabled.
        /// ReleaseIdentity.AutomaticUpdatesEnabled uses its own rule, which also admits store
        /// builds that carry a store key.
        /// </summary>
        public bool AutomaticUpdatesEnabled { get { return !IsStore; } }

        /// <summary>
        /// A store allows only its own brand; other builds allow the three listed brands.
        /// </summary>
        public bool AllowsBrand(string brand)
        {
            return IsStore ? brand == BrandId : brand is "rog" or "aorus" or "msi";
        }

        public bool AllowsUiTheme(string theme)
        {
            // A store accepts only the theme named after its brand id.
            return IsStore ? theme == BrandId : theme is "dark" or "light"
                or "rog" or "aorus" or "msi";
        }

        private StoreEdition(string id) { BrandId = id; }

        public static StoreEdition Create(string id)
        {
            // A null or empty id means no store. Any id other than evdarex throws.
            if (string.IsNullOrEmpty(id)) return new StoreEdition("");
            if (id != "evdarex") throw new InvalidOperationException("Unsupported store edition.");
            return new StoreEdition(id);
        }

        /// <summary>
        /// Built once from the executing assembly; a duplicate or unknown store id fails type
        /// initialization.
        /// </summary>
        public static StoreEdition Current { get; } = FromAssembly(Assembly.GetExecutingAssembly());

        internal static StoreEdition FromAssembly(Assembly assembly)
        {
            var values = assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
                .Where(x => x.Key == "GuardianStoreEdition").ToArray();
            if (values.Length > 1) throw new InvalidOperationException("Duplicate store edition metadata.");
            return Create(values.FirstOrDefault()?.Value);
        }
    }

    public static class InstallationPathPolicy
    {
        public static void Validate(string target, string otherInstallation)
        {
            // IsPathFullyQualified is tested on the raw target, so relative input is refused even
            // though GetFullPath would resolve it. For a drive root, "C:\" normalizes to "C:",
            // which equals the trimmed root "C:", and the call throws.
            var normalized = Path.GetFullPath(target).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            if (!Path.IsPathFullyQualified(target) || normalized.Length == 0 ||
                normalized == Path.GetPathRoot(normalized)?.TrimEnd('\\', '/'))
                throw new InvalidOperationException("Choose an absolute application folder, not a drive root.");
            if (!string.IsNullOrWhiteSpace(otherInstallation))
            {
                var other = Path.GetFullPath(otherInstallation).TrimEnd('\\', '/');
                // Refuses equal or nested folders in either direction, ignoring case. Appending
                // the separator keeps "C:\App" from matching "C:\App2".
                if (normalized.Equals(other, StringComparison.OrdinalIgnoreCase) ||
                    normalized.StartsWith(other + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) ||
                    other.StartsWith(normalized + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("The installation folder overlaps the other edition.");
            }
            // Walks from the target up to its root and throws at any existing level that is a
            // reparse point; levels that do not exist yet are skipped.
            for (var item = new DirectoryInfo(normalized); item != null; item = item.Parent)
                if (item.Exists && (item.Attributes & FileAttributes.ReparsePoint) != 0)
                    throw new InvalidOperationException(
                        "Installation through a junction or symbolic link is not supported.");
        }
    }
}
