namespace Calvedor.Sw.Ui
{
    public static class UiText
    {
        /// <summary>"Name version", then " - section" when a section is given.</summary>
        public static string WindowTitle(string name, string version, string section) =>
            name + " " + version + (string.IsNullOrEmpty(section) ? "" : " - " + section);
    }
}
