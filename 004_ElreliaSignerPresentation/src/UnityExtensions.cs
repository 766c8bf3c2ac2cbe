/*
 * Registers a view as a named mapping from object, the form that region navigation resolves by
 * name.
 */
using Microsoft.Practices.Unity;

namespace Elrelia.Signer.Presentation
{
    public static class UnityExtensions
    {
        public static void RegisterTypeForNavigation<T>(this IUnityContainer container, string name)
        {
            container.RegisterType(typeof(object), typeof(T), name);
        }
    }
}
