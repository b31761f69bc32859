/*
 * Kinds of render pipeline asset: model rendering or Caldedor, with Unknown first.
 */
namespace Solrelia.URPAssetManagement
{
    public enum URPAssetTypeEnum
    {
        Unknown,
        ModelRendering,
        Caldedor
    }
}
