using System.Linq;

namespace Elrelia.Signer.API.Interfaces
{
    /// <summary>
    /// Unmapped type pairs fail at runtime, not at compile time.
    /// </summary>
    public interface IMapperService
    {
        /// <summary>
        /// Maps the object type S into an object of type T. This method is useful because it encapsulates the functionality of the AutoMapper package, which will not be reused if the library is ever changed. 
        /// </summary>
        /// <typeparam name="S">The type to map from</typeparam>
        /// <typeparam name="T">The type to map to</typeparam>
        /// <param name="model">The model to map from</param>
        /// <returns></returns>
        T Map<S, T>(S model);
    }
}
