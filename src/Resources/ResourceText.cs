using System.Resources;

namespace Priveren.Web.Resources
{
    /// <summary>
    /// The application's display strings, read from the ResourceText string resource.
    /// </summary>
    public class ResourceText
    {
        private static readonly ResourceManager Manager =
            new ResourceManager("Priveren.Web.Resources.ResourceText", typeof(ResourceText).Assembly);

        public static string GetString(string key)
        {
            return Manager.GetString(key);
        }
    }
}
