namespace CoreToolKit.Com.OpcUa.Resources {
    /// <summary>
    ///   Une classe de ressource fortement typée destinée, entre autres, à la consultation des chaînes localisées.
    /// </summary>
    // Cette classe a été générée automatiquement par la classe StronglyTypedResourceBuilder
    // à l'aide d'un outil, tel que ResGen ou Visual Studio.
    // Pour ajouter ou supprimer un membre, modifiez votre fichier .ResX, puis réexécutez ResGen
    // avec l'option /str ou régénérez votre projet VS.
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "17.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public class OpcUaClientResources {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal OpcUaClientResources() {
        }
        
        /// <summary>
        ///   Retourne l'instance ResourceManager mise en cache utilisée par cette classe.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("CoreToolKit.Com.OpcUa.Resources.OpcUaClientResources", typeof(OpcUaClientResources).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        /// <summary>
        ///   Remplace la propriété CurrentUICulture du thread actuel pour toutes
        ///   les recherches de ressource à l'aide de cette classe de ressource fortement typée.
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
        ///   Recherche une chaîne localisée semblable à La navigation a échoué : {0}.
        /// </summary>
        public static string ErrorBrowseFailure {
            get {
                return ResourceManager.GetString("ErrorBrowseFailure", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Impossible de convertir la valeur ({0}) au type {1} : {2}.
        /// </summary>
        public static string ErrorCannotConvertValue {
            get {
                return ResourceManager.GetString("ErrorCannotConvertValue", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Échec de la connexion : {0}.
        /// </summary>
        public static string ErrorConnectionFailure {
            get {
                return ResourceManager.GetString("ErrorConnectionFailure", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Erreur de mise à jour du contrôle {0}: {1}.
        /// </summary>
        public static string ErrorControlBindingUpdate {
            get {
                return ResourceManager.GetString("ErrorControlBindingUpdate", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Impossible de convertir la valeur &apos;{0}&apos; en {1} pour le contrôle {2}.
        /// </summary>
        public static string ErrorConvertValue2 {
            get {
                return ResourceManager.GetString("ErrorConvertValue2", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Erreur d&apos;initialisation : {0}.
        /// </summary>
        public static string ErrorInitializationFailure {
            get {
                return ResourceManager.GetString("ErrorInitializationFailure", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à L&apos;adresse IP saisie n&apos;est pas valide..
        /// </summary>
        public static string ErrorInvalidIpFormat {
            get {
                return ResourceManager.GetString("ErrorInvalidIpFormat", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Veuillez entrer un nombre valide dans {0}. Valeur actuelle : {1}.
        /// </summary>
        public static string ErrorInvalidNumericInput {
            get {
                return ResourceManager.GetString("ErrorInvalidNumericInput", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Le port doit être indiqué au format `port PORT_NUMBER` entre 128 et 65535..
        /// </summary>
        public static string ErrorInvalidPortFormat {
            get {
                return ResourceManager.GetString("ErrorInvalidPortFormat", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Impossible de démarrer le cycle pour le contrôle {0}: {1} n&apos;est pas une NodeId valide..
        /// </summary>
        public static string InfoBindingNotCyclic {
            get {
                return ResourceManager.GetString("InfoBindingNotCyclic", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Connexion en cours....
        /// </summary>
        public static string InfoConnecting {
            get {
                return ResourceManager.GetString("InfoConnecting", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à La connexion est déjà active..
        /// </summary>
        public static string InfoConnectionAlreadyRunning {
            get {
                return ResourceManager.GetString("InfoConnectionAlreadyRunning", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Connexion établie avec le serveur..
        /// </summary>
        public static string InfoConnectionSuccess {
            get {
                return ResourceManager.GetString("InfoConnectionSuccess", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Déconnecté du serveur..
        /// </summary>
        public static string InfoDisconnected {
            get {
                return ResourceManager.GetString("InfoDisconnected", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Ok, pas cool....
        /// </summary>
        public static string okpascool {
            get {
                return ResourceManager.GetString("okpascool", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à .\OpcUa.
        /// </summary>
        public static string OpcFolderPath {
            get {
                return ResourceManager.GetString("OpcFolderPath", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à nodes.json.
        /// </summary>
        public static string OpcNodesFileName {
            get {
                return ResourceManager.GetString("OpcNodesFileName", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à settings.json.
        /// </summary>
        public static string OpcSettingsFileName {
            get {
                return ResourceManager.GetString("OpcSettingsFileName", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à La connexion OPC UA a pris du retard.
        /// </summary>
        public static string WarningConnectionLost {
            get {
                return ResourceManager.GetString("WarningConnectionLost", resourceCulture);
            }
        }
    }
}
