namespace ClipStock
{
    /// <summary>
    /// The UI language. Texts are written in Japanese; T returns the English from the table in
    /// Lang.En.cs when En is set. Program sets En from the saved Language before any text is built.
    /// </summary>
    public static partial class Lang
    {
        public static bool En;

        public static string T(string ja)
        {
            string en;
            return En && ja != null && English.TryGetValue(ja, out en) ? en : ja;
        }
    }
}
