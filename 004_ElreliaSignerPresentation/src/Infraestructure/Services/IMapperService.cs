/*
 * Maps a model of type S to type T and holds a settable measure conversion factor.
 */
namespace Elrelia.Signer.Presentation.Infraestructure.Services
{
    public interface IMapperService
    {
        T Map<T, S>(S model);
        void SetMeasureConvertFactor(double factor);
        double GetMeasureConvertFactor();
    }
}
