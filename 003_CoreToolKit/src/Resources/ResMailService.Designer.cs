namespace CoreToolKit.Resources {
    /// <summary>
    ///   Une classe de ressource fortement typée destinée, entre autres, à la consultation des chaînes localisées.
    /// </summary>
    // Cette classe a été générée automatiquement par la classe StronglyTypedResourceBuilder
    // à l'aide d'un outil, tel que ResGen ou Visual Studio.
    // Pour ajouter ou supprimer un membre, modifiez votre fichier .ResX, puis réexécutez ResGen
    // avec l'option /str ou régénérez votre projet VS.
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "18.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    public class ResMailService {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal ResMailService() {
        }
        
        /// <summary>
        ///   Retourne l'instance ResourceManager mise en cache utilisée par cette classe.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("CoreToolKit.Resources.ResMailService", typeof(ResMailService).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        /// <summary>
        ///   Remplace la propriété CurrentUICulture du thread actuel pour toutes
        ///   les recherches de ressources à l'aide de cette classe de ressource fortement typée.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à La pièce jointe &quot;{0}&quot; est introuvable.
        /// </summary>
        public static string ErrorAttachmentNotFound {
            get {
                return ResourceManager.GetString("ErrorAttachmentNotFound", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à La pièce jointe &quot;{0}&quot; dépasse la taille maximale autorisée..
        /// </summary>
        public static string ErrorAttachmentTooLarge {
            get {
                return ResourceManager.GetString("ErrorAttachmentTooLarge", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Le répertoire de configuration est invalide ou introuvable.
        /// </summary>
        public static string ErrorConfigDirectoryInvalid {
            get {
                return ResourceManager.GetString("ErrorConfigDirectoryInvalid", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Échec du chargement du fichier de configuration.
        /// </summary>
        public static string ErrorConfigLoadFailure {
            get {
                return ResourceManager.GetString("ErrorConfigLoadFailure", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à L&apos;adresse e-mail « {0} » est invalide..
        /// </summary>
        public static string ErrorEmailInvalid {
            get {
                return ResourceManager.GetString("ErrorEmailInvalid", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Le nom d&apos;hôte SMTP ne peut pas être vide..
        /// </summary>
        public static string ErrorHostEmpty {
            get {
                return ResourceManager.GetString("ErrorHostEmpty", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Le déchiffrement du mot de passe SMTP a échoué..
        /// </summary>
        public static string ErrorPasswordDecrypt {
            get {
                return ResourceManager.GetString("ErrorPasswordDecrypt", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Le mot de passe SMTP ne peut pas être vide..
        /// </summary>
        public static string ErrorPasswordEmpty {
            get {
                return ResourceManager.GetString("ErrorPasswordEmpty", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Le numéro de port SMTP doit être compris entre 1 et 65535..
        /// </summary>
        public static string ErrorPortInvalid {
            get {
                return ResourceManager.GetString("ErrorPortInvalid", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à L&apos;adresse e-mail du destinataire ne peut pas être vide..
        /// </summary>
        public static string ErrorRecipientEmailEmpty {
            get {
                return ResourceManager.GetString("ErrorRecipientEmailEmpty", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à L&apos;adresse e-mail de l&apos;expéditeur ne peut pas être vide..
        /// </summary>
        public static string ErrorSenderEmailEmpty {
            get {
                return ResourceManager.GetString("ErrorSenderEmailEmpty", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Échec de l&apos;envoi de l&apos;e-mail.
        /// </summary>
        public static string ErrorSendFailure {
            get {
                return ResourceManager.GetString("ErrorSendFailure", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Configuration chargée depuis « {0} ».
        /// </summary>
        public static string InfoConfigLoaded {
            get {
                return ResourceManager.GetString("InfoConfigLoaded", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Configuration enregistrée dans « {0} ».
        /// </summary>
        public static string InfoConfigSaved {
            get {
                return ResourceManager.GetString("InfoConfigSaved", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à E-mail envoyé avec succès..
        /// </summary>
        public static string InfoEmailSent {
            get {
                return ResourceManager.GetString("InfoEmailSent", resourceCulture);
            }
        }
    }
}
