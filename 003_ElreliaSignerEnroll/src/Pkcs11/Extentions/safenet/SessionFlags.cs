namespace Elrelia.Signer.Enroll.Pkcs11.Extentions.safenet
{
    /// <summary>
    /// Session flags of C_OpenSession (CKF_*).
    /// </summary>
    public enum SessionFlags
    {
        CKF_RW_SESSION = 0x2,
        CKF_SERIAL_SESSION = 0x4
    }
}
