// Stand-in for the product's hidden string catalog, which is not in this repository. It decodes
// nothing: each id gives a placeholder that names it.
namespace StringResources
{
  public static class StringCatalog
  {
    public static string rgAPc97tD(int id)
    {
      return "#" + id;
    }
  }
}
