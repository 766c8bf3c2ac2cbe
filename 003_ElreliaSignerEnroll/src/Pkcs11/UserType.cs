namespace Elrelia.Signer.Enroll.Pkcs11
{
    /// <summary>
    /// PKCS#11 user types (CK_USER_TYPE).
    /// </summary>
    public enum UserType
    {
        CKU_USER = 1
    }
}
