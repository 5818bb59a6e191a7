/*
 * Groups the fixed strings an about box shows as compile-time constants, read through the type
 * name without creating an instance.
 */
using System.Windows.Forms;

namespace LantaRa.Nodes
{
	public class AboutBoxInfo
    {
        public const string CompanyName = "Example Software Inc.";
        public const string Copyright = "Copyright © 2011-2017 Example Software Inc.";
        public const string LicenseText = "Please see the end user software license agreement at http://www.vendor.example/products/license-byonic-preview/";
    }


}
