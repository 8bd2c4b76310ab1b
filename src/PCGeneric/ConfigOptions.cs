/*
 * Declares this program's settings in two nested domain classes. Attributes on each field give its
 * value type, default, label and description. The Partscheck group holds the SOAP server address,
 * picked from a fixed list of options, a cap on uploaded images and the client hashes to process.
 * The QuotePlus group holds a file path and a hash to check that file against.
 */
namespace PCGeneric
{
    using EVVOVANTools;
    
    [EVVOVANTools.Annotations.AnnotationClass("Multiple Quote Package to Partscheck", "For all quote packages (PPG, AQ) using similar processes.", true)]
    public class ConfigOptions : EVVOVANTools.BaseConfigOptions
    {
        public ConfigOptions()
        {
        }

        [EVVOVANTools.Annotations.DomainAnnotation()]
        public class Partscheck
        {
            /// <summary>
            /// The default is one of the four option entries below, so the selection starts on a
            /// listed value.
            /// </summary>
            [EVVOVANTools.Annotations.ConfigurationAnnotation(EVVOVANTools.Annotations.ConfigurationAnnotation.ConfigType.SELECTION, "http://soap1.partscheck.com.au/SoapServer/soapserver.php", "PartsCheck Server URL", "Holds the Url of the soap server.")]
            [EVVOVANTools.Annotations.OptionAnnotation("https://www.partscheck.com.au/SoapServer/soapserver.php")]
            [EVVOVANTools.Annotations.OptionAnnotation("http://server1.partscheck.com.au/SoapServer/soapserver.php")]
            [EVVOVANTools.Annotations.OptionAnnotation("http://soap1.partscheck.com.au/SoapServer/soapserver.php")]
            [EVVOVANTools.Annotations.OptionAnnotation("http://sandbox1.partscheck.com.au/SoapServer/soapserver.php")]
            public string soapUrl;

            /// <summary>
            /// Integer setting with a default of 10; as its description says, it limits how many
            /// images are uploaded.
            /// </summary>
            [EVVOVANTools.Annotations.ConfigurationAnnotation(EVVOVANTools.Annotations.ConfigurationAnnotation.ConfigType.INT, 10, "Max Images", "Max Images to Upload to Partscheck.")]
            public int maxImages;
            
            [EVVOVANTools.Annotations.ConfigurationAnnotation(EVVOVANTools.Annotations.ConfigurationAnnotation.ConfigType.STRING_LIST, "", true, "Client Hash", "The client hashes to process.")]
            public string clientHash;
        }

        [EVVOVANTools.Annotations.DomainAnnotation()]
        public class QuotePlus
        {
            /// <summary>
            /// Path and hash form a pair: per their descriptions, the file at this path is checked
            /// against the hash below.
            /// </summary>
            [EVVOVANTools.Annotations.ConfigurationAnnotation(EVVOVANTools.Annotations.ConfigurationAnnotation.ConfigType.STRING, "", "User.ddf Path", "The Path to user.ddf to be checked")]
            public string path;

            [EVVOVANTools.Annotations.ConfigurationAnnotation(EVVOVANTools.Annotations.ConfigurationAnnotation.ConfigType.STRING, "", "User.ddf Hash", "The hash of the user.ddf to be checked against")]
            public string hash;
        }
    }
}
