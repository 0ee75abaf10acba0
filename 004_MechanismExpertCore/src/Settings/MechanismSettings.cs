/*
 * Reads and writes the settings as indented UTF-8 JSON, and every Load path calls Loc.Set with the
 * resulting language before returning. A missing file gives defaults; an empty, unparsable or
 * unreadable file also gives defaults plus a localized LoadNote. Save writes a temporary file and
 * then moves it into place.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MechanismExpert.Core.Settings
{
    public sealed class MechanismSettings
    {
        public const int CurrentSchema = 1;

        [JsonPropertyName("schema_version")]
        public int SchemaVersion { get; set; } = CurrentSchema;

        [JsonPropertyName("language")]
        [JsonConverter(typeof(JsonStringEnumConverter))]
        public Localization.Loc.Lang Language { get; set; } = Localization.Loc.Lang.Auto;

        [JsonPropertyName("check_updates")]
        public bool CheckUpdates { get; set; } = true;

        [JsonIgnore]
        public string LoadNote { get; set; }

        public static string DefaultPath
        {
            get
            {
                var root = Environment.GetFolderPath(
                    Environment.SpecialFolder.ApplicationData);
                return Path.Combine(root, "MechanismExpert", "settings.json");
            }
        }

        public static MechanismSettings Load(string path = null, string swLanguage = null)
        {
            path = path ?? DefaultPath;
            if (!File.Exists(path))
            {
                var yeni = new MechanismSettings();
                Localization.Loc.Set(yeni.Language, swLanguage);
                return yeni;
            }
            try
            {
                var ayar = JsonSerializer.Deserialize<MechanismSettings>(
                    File.ReadAllText(path, System.Text.Encoding.UTF8));
                if (ayar == null)
                {
                    // Deserialize returns null for JSON text "null", so this routes that case into
                    // the catch, where it is handled like any unreadable file.
                    throw new InvalidDataException("bos dosya");
                }
                // An integer such as 42 in "language" deserializes but names no Lang member;
                // resetting it to Auto lets Set fall back to the SW or system language.
                if (!Enum.IsDefined(typeof(Localization.Loc.Lang), ayar.Language))
                {
                    ayar.Language = Localization.Loc.Lang.Auto;
                }
                Localization.Loc.Set(ayar.Language, swLanguage);
                return ayar;
            }
            catch (Exception ex)
            {
                var ayar = new MechanismSettings();
                // Set runs before F so the note is formatted in the newly active culture.
                Localization.Loc.Set(ayar.Language, swLanguage);
                ayar.LoadNote = Localization.Loc.F("Msg_SettingsUnreadable",
                    Path.GetFileName(path), ex.Message);
                return ayar;
            }
        }

        static readonly JsonSerializerOptions Pretty = new JsonSerializerOptions
        {
            WriteIndented = true,
        };

        public void Save(string path = null)
        {
            path = path ?? DefaultPath;
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // Writing to ".tmp" first leaves the old file intact if serialization or writing
            // fails.
            var gecici = path + ".tmp";
            File.WriteAllText(gecici, JsonSerializer.Serialize(this, Pretty),
                System.Text.Encoding.UTF8);
            // The two-argument File.Move throws if the target exists, hence the delete.
            if (File.Exists(path))
            {
                File.Delete(path);
            }
            File.Move(gecici, path);
        }
    }
}
