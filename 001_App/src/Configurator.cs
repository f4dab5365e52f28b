/// <summary>Fixed addresses the program links to.</summary>
internal static class Configurator
{
    internal static class AppLinks
    {
        /// <summary>The sign-in page of the user's account on the product's site.</summary>
        public const string AccountLoginUri = "https://recorder.example/account";
    }
}
