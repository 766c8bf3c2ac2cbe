/*
 * Levels of change allowed after signing, from none to uncertified.
 */
namespace Elrelia.Signer.Core
{
    public enum RestrictionLevels
    {
        CERTIFIED_NO_CHANGES_ALLOWED = 0,
        CERTIFIED_FORM_FILLING = 1,
        CERTIFIED_FORM_FILLING_AND_ANNOTATIONS = 2,
        NOT_CERTIFIED = 3
    }
}
