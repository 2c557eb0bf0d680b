namespace CoreToolKit.UsersManagement
{
    /// <summary>Format des données utilisateurs. LegacyBinary doit rester 0 (valeur par défaut).</summary>
    public enum UserDataSerializationFormat
    {
        LegacyBinary = 0,
        DataContract
    }

    /// <summary>Nature des données échangées par DataToSave / DataToRestore.</summary>
    public enum TypeOfData
    {
        User,
        Group,
        PasswordRules
    }

    /// <summary>Niveaux d'accès croissants ; None = aucun accès.</summary>
    public enum ResourceAccessLevel
    {
        None = 0,
        Read,
        Write
    }
}
