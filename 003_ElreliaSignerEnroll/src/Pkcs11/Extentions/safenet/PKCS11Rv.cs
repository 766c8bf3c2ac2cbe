namespace Elrelia.Signer.Enroll.Pkcs11.Extentions.safenet
{
    /// <summary>
    /// PKCS#11 return values (CK_RV).
    /// </summary>
    public enum PKCS11Rv
    {
        CKR_OK = 0x0
    }
}
