namespace EvnoRex.Models
{
    /// <summary>
    /// The game install manifest (GameManifest) as MainWindow's mod check reads it.
    /// </summary>
    public class ManifestData : GameManifest
    {
    }
}
