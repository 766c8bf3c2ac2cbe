using System.Runtime.CompilerServices;

// The tests drive LiteSigner's handlers.
[assembly: InternalsVisibleTo("Elrelia.Signer.Tests")]
