using BRILELIN.Application.DataObjects;

namespace BRILELIN.InvoicePush.DataObjects
{
    /// <summary>
    /// The answer of SFRZ.Auth.
    /// </summary>
    public class respondAuth
    {
        public returnStateInfo returnStateInfo { get; set; } = new returnStateInfo();

        public AuthContent content { get; set; } = new AuthContent();

        public class AuthContent
        {
            /// <summary>
            /// The dynamic password for the following calls.
            /// </summary>
            public string dtkl { get; set; }

            public string BRILELIN_version { get; set; }

            /// <summary>
            /// "Y" when the taxpayer is registered.
            /// </summary>
            public string reg { get; set; }
        }
    }

    /// <summary>
    /// The answer of InvoiceSearch.IMG: one page of the invoice as a Base64 image.
    /// </summary>
    public class respondIMG
    {
        public returnStateInfo returnStateInfo { get; set; } = new returnStateInfo();

        public ImgContent content { get; set; } = new ImgContent();

        public class ImgContent
        {
            public string fp_dm { get; set; }

            public string fp_hm { get; set; }

            public string img_type { get; set; }

            public string img { get; set; }

            public string max_page { get; set; }
        }
    }
}
