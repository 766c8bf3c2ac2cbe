namespace Elrelia.Signer.Enroll.Model
{
    /// <summary>
    /// The result of an enrolment step: the user, the label of the key pair on the token and the
    /// certificate request (hex text from EnrollWorker, Base64 text from the presentation).
    /// </summary>
    public class EnrollModel
    {
        public string UserName { get; set; }

        public string CommonLabel { get; set; }

        public string Csr { get; set; }
    }
}
