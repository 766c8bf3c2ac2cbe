/*
 * Returns a named object from Resource's resource manager, or null if no such name exists.
 */
namespace Elrelia.Signer.Core.Utils
{
    using System;

    public static class ResourceHelper
    {
        public static Object GetResource(string name)
        {
            return Resource.ResourceManager.GetObject(name);
        }
    }
}
