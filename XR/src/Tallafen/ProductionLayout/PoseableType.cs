namespace Tallafen.ProductionLayout
{
    /// <summary>
    /// Solrelia is the only member, with the implicit value 0.
    /// </summary>
    public enum PoseableType
    {
        Solrelia
    }
}
