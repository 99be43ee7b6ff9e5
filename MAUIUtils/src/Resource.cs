namespace MAUIUtils
{
    /// <summary>
    /// Lets resource IDs be reached through this namespace.
    /// </summary>
    public class Resource : _Microsoft.Android.Resource.Designer.Resource
    {
        // This class exists so the namespace can be changed, making it easier
        // to work with MAUI projects
    }
}
