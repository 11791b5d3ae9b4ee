namespace PstSplit.ToolDetails
{
    public class CToolDetails
    {        
        /// <summary>
        /// ToolTitle is get-only and serves as the caption of the options page's error boxes; the
        /// other members are public fields that any code can reassign.
        /// </summary>
        public static string ToolTitle { get; } = "Solrevo Excel Split and Merge";
        public static int ToolId= 50;
        public static string ToolName= "Solrevo Excel Split and Merge";
        public static int ModuleId= 54;
        public static string ModuleName= "Solrevo Excel Split and Merge";
        public static string Copyright= "Copyright © 2026 Solrevo Private Limited.";
        public static string HomeLink= "https://vendor.example";
        public static string SalesLink= "sales@vendor.example";
        public static string SupportLink= "support@vendor.example";
        public static string BuyNowLink= "https://vendor.example/products/excel-split/buy-online";
        public static string HomeMainLink= "https://vendor.example/products/excel-split";
        public static string ContactLink= "https://vendor.example/contactUs";
        
    }
} 
