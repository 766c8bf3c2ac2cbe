/*
 * Numeric codes that HandledException carries to tell enrolment failures apart.
 */
namespace Elrelia.Signer.Enroll.Exceptions
{
    public enum Code
    {
        InactiveSession = 100001,
        NotEnoughSpace = 100002,
        TokenNotFound = 100003,
        InvalidLogin = 100004,
        PkNotFound = 100005
    }
}
