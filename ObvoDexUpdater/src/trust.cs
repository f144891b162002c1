// PUBLIC RSA verification key only.
internal static class Trust {
    /// <summary>
    /// Read by Verify; the PublicKeyXml app setting, when present, takes precedence over the
    /// built-in XML key.
    /// </summary>
    public static readonly string PublicKeyXml = System.Configuration.ConfigurationManager.AppSettings["PublicKeyXml"] ?? "<RSAKeyValue><Modulus>sOr+2d/KXp2edHPoqbPhk9uBUrML3RNS/2OOQd4TUn5muluGR+w/EFS1lF0bb/LOeXY7xYla7zSaMnqePOndNiIbg8jLFgFn9yftCsykhxMK+4vZ80n7NHNhZViWgOZ3LE7gwBv1llKeWp4TASsGiJcoy9Agr5ibMnPkuF9nCJ+q47ffsTfFbm3BVzzFKzIYzi3hHxeHjBR61l3143U7v+AqaEPPS81h3eiB30jx8v9LIy0WvTXGf3kYrNSbd+k+4ALwCGhQT5EGlaFm/1bI8WYEZs76UJs9l7Al+tFy/j8t/iMAW3TmUVGSRZt2Pff8SVuqLcd10oU3lL+Sij2V/7mWbAOPY4m17JH+j1SqtBKRiSX7yc26O9onZU6TDd5jus1Ta6LsNMkz2aU3sY9oQbZ8YVKziBGjzCOpVX0NJbOx9Mq37eyUpj+LkDuEMKY0Dz/3lzYJ2gYmme9ZtJf992BHy4440UZ2BuB+RnBnphjL+SbMQ0a4aq7SbMbO7iEN</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
    /// <summary>
    /// The BaseUrl app setting overrides the default; it must end with a slash because
    /// "manifest.json" and "blobs/&lt;hash&gt;" are appended directly.
    /// </summary>
    public static readonly string BaseUrl = System.Configuration.ConfigurationManager.AppSettings["BaseUrl"] ?? "http://203.0.113.10:18081/obvodex/patch-v3/";
}
