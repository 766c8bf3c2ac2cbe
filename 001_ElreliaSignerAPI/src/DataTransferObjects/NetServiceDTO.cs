/*
 * Holds network-service flags plus a public filename field, which each instance initialises from a
 * private static default.
 */
using System;

namespace Elrelia.Signer.API.DataTransferObjects
{
    public class NetServiceDTO
    {
        private static String FILENAME = "service-config";

        public String filename = FILENAME;

        public bool OriginalSetUp { get; set; }

        public bool AllowServices { get; set; }

        public bool ServiceHTTPSMode { get; set; }
    }
}
