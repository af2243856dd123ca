using System;

namespace PRISAREN_Extra.ElementsConfigs {
    /// <summary>
    /// The elements config of a dataset: the server's own (Server) or a custom one, named by game
    /// and relative path.
    /// </summary>
    public sealed class ElementsConfigSelection {
        public static ElementsConfigSelection Server { get; } =
            new ElementsConfigSelection(false, null, null);

        // Null is refused: Save would write it as JSON null, and Read rejects the whole file then.
        public static ElementsConfigSelection Custom(string game, string relativePath) =>
            new ElementsConfigSelection(true,
                                        game ?? throw new ArgumentNullException(nameof(game)),
                                        relativePath ??
                                            throw new ArgumentNullException(nameof(relativePath)));

        private ElementsConfigSelection(bool isCustom, string game, string relativePath) {
            IsCustom = isCustom;
            Game = game;
            RelativePath = relativePath;
        }

        public bool IsCustom { get; }
        public string Game { get; }
        public string RelativePath { get; }
    }
}
