// Replacement for Easy Save 3: ES3Settings (format, compression, encryption and reference options the game sets).
public class ES3Settings
{
    public ES3.EncryptionType encryptionType = ES3.EncryptionType.None;
    public ES3.CompressionType compressionType = ES3.CompressionType.None;
    public ES3.Format format = ES3.Format.JSON;
    public bool prettyPrint = true;
    public ES3.ReferenceMode referenceMode = ES3.ReferenceMode.ByRefAndValue;
    public ES3.ReferenceMode memberReferenceMode = ES3.ReferenceMode.ByRef;

    // Easy Save's built-in default password; the game passes its own password to ES3.EncryptBytes instead.
    internal string Password => "password";

    public ES3Settings() : this(true) { }

    public ES3Settings(bool useDefaultSettings)
    {
        // The stand-in has no project-wide settings asset: both choices start from the same built-in defaults.
    }
}
