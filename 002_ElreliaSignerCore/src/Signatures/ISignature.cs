/*
 * Contract for objects that produce a signature of type E.
 */
namespace Elrelia.Signer.Core.Signatures
{
    public interface ISignature<E>
    {
        E GetSignature();  
    }
}
