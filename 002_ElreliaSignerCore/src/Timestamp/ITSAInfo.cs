/*
 * Callback that receives a timestamp token's info for inspection.
 */
using Org.BouncyCastle.Tsp;

namespace Elrelia.Signer.Core.Timestamp
{
    public interface ITSAInfo
    {
        void InspectTimeStampTokenInfo(TimeStampTokenInfo info);
    }
}
