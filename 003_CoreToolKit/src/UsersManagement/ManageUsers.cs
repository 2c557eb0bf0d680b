using CoreToolKit.IO;
using Microsoft.AspNetCore.Cryptography.KeyDerivation;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using static CoreToolKit.UsersManagement.ManageUsers;


namespace CoreToolKit.UsersManagement
{
    /// <summary>
    /// SECTION GESTION UTILISATEURS
    /// </summary>
    public class ManageUsers
    {

        #region Variables Privées


        /// <summary>
        /// Settings du groupe sélectionné
        /// gère les privilèges ainsi que les accès refusés
        /// </summary>
        [Serializable]
        public class GroupSettings
        {
            public List<string> Privileges { get; set; }            // Privilèges
            public bool MustChange { get; set; }                    // Ces mots de passes doivent ils être changés
            public TimeSpan Occurence { get; set; }                 // Si oui, tous les combien de temps ?

            [NonSerialized]
            private List<object> lAccessDenied = new List<object>();
            public List<object> AccessDenied { get => lAccessDenied; }
            public void AddAccessDenied(object Item, ref System.EventHandler ObjDereferenceEvent)
            {
                //Souscription descendante à l'évènement ObjDereferenceEvent
                ObjDereferenceEvent += new System.EventHandler((object s, System.EventArgs e) =>
                {
                    lAccessDenied.Remove(Item);
                });

                lAccessDenied.Add(Item);
            }
            public void RemoveAccessDenied(object Item)
            {
                lAccessDenied.Remove(Item);
            }
            // Les initialiseurs ne s'exécutent pas à la désérialisation
            [OnDeserialized]
            private void OnDeserialized(StreamingContext Context) => lAccessDenied = new List<object>();

        }

        Dictionary<string, GroupSettings> UsersGroups;                  // Liste des groupes d'utilisateurs
        Dictionary<string, UserInfos> Users;                            // Liste des utilisateurs
        PasswordRules MyRulesPassword;                                  // Règles sur les mots de passe

        User mCurrentUser;                                              // Utilisateur actuel
        EnumPasswordCheck MResultCheckPassword;                         // Résultat du dernier password check
        Status MUserStatus;                                             // Statut de l'utilisateur

        // Chemins physique
        const string FileNameUser = "AppData_U.bin";
        const string FileNameGroup = "AppData_G.bin";
        const string FileNamePasswordRule = "AppData_P.bin";
        static readonly string PathData = Path.DirectorySeparatorChar + "Bin" + Path.DirectorySeparatorChar;
        readonly bool _externalData;
        bool _eventsForwarded;

        const string ErrMessBinarise = "Save data failure.";
        const string ErrMessDebinarise = "Restore data failure.";
        readonly UserDataSerializationFormat serializationFormat;

        private string UsersDataFile { get; set; }
        private string UsersGroupsDataFile { get; set; }
        private string PasswordRulesDataFile { get; set; }
        private string _pathExceptionLog;

        readonly Logging.ExceptionLogger _exceptionLogger = new Logging.ExceptionLogger("", 1000);

        #endregion

        #region Evènements
        /// <summary>
        /// Data a sauvegarder
        /// </summary>
        public event DataToSaveEventHandler DataToSave;
        /// <summary>
        /// Déclenché avant la restauration de données pour récupérer et renvoyer les données
        /// </summary>
        public event DataToRestoredEvenHandler DataToRestore;

        



        // evènements utilisateurs
        public event UserConnectedEventHandler UserConnected;
        public event UserAddedEventHandler UserAdded;
        public event UserSavedEventHandler UserSaved;
        public event UserRemovedEventHandler UserRemoved;
        public event UserDisconnectedEventHandler UserDisconnected;
        public event UserRulesChangedEventHandler UserRulesChanged;
        public event UserChangedEventHandler UserChanged;
        public event UserPasswordExpiredEventHandler UserPasswordExpired;


        // evènements globaux
        public event GlobalRulesChangedEventHandler GlobalRulesChanged;
        public event GroupAddedEventHandler GroupAdded;
        public event GroupRemovedEventHandler GroupRemoved;
        public event GroupRulesChangedEventHandler GroupRulesChanged;


        public string ApplicationPath { get; set; }                                   // Chemin d'accès à l'application
        public int MaxLoginAttempts { get; set; }                                     // Définir le nombre max de tentatives de connexion
        public bool EnableCheckLoginAttemps { get; set; }                             // Activer la vérification du nombre d'essais de conx.


        #endregion

        private readonly string PrivateKey = "PRIVATE_KEY_PLACEHOLDER";
        private readonly string PrivateIV = "PRIVATE_IV_PLACEHOLDER";
        readonly CoreToolKit.Utilities.Timer DisconnectUser = new CoreToolKit.Utilities.Timer() { Interval = new TimeSpan(0, 10, 0) };
        
        #region constructeurs

        /// <summary>
        /// Création ou load des unités à l'aide du chemin d'accès
        /// </summary>
        /// <param name="StoreDataPath">Chemin d'accès pour le store</param>
        public ManageUsers(string StoreDataPath)
        {
            this._externalData = false;                                            // Si null la libraire saura gérer elle même les données

            this.ApplicationPath = StoreDataPath;
            UsersDataFile = ApplicationPath + PathData + FileNameUser;
            UsersGroupsDataFile = ApplicationPath + PathData + FileNameGroup;
            PasswordRulesDataFile = ApplicationPath + PathData + FileNamePasswordRule;

            Initialize();
        }
        /// <summary>
        /// Création ou load des unités à l'aide du chemin d'accès
        /// </summary>
        /// <param name="StoreDataPath">Chemin d'accès pour le store</param>
        /// <param name="key"></param>
        /// <param name="IV"></param>
        public ManageUsers(string StoreDataPath, string key, string IV)
        {
            this.PrivateKey = key;
            this.PrivateIV = IV;

            this._externalData = false;                                            // Si null la libraire saura gérer elle même les données

            this.ApplicationPath = StoreDataPath;
            UsersDataFile = ApplicationPath + PathData + FileNameUser;
            UsersGroupsDataFile = ApplicationPath + PathData + FileNameGroup;
            PasswordRulesDataFile = ApplicationPath + PathData + FileNamePasswordRule;

            Initialize();
        }
        /// <summary>
        /// Création ou load des unités à l'aide des données brutes stockées externe
        /// </summary>
        /// <param name="dataRestore">Fonction déclenchée pour le restore de données</param>
        /// <param name="key">Clé de cryptage</param>
        /// <param name="IV">Valeur de cryptage</param>
        public ManageUsers(Action<ManageUsers> dataRestore, string key, string IV)
        {
            PrivateKey = key;
            PrivateIV = IV;
            _externalData = true;
            dataRestore.Invoke(this);
            Initialize();
        }
        /// <summary>
        /// Fonction interne d'initialisation de la classe
        /// </summary>
       
        #endregion
        private void Initialize()
        {
            RestoreData();

            //  Si les unités sont nulles ( pas de fichiers disponibles ) => Init de new dictionnaire
            if (Users == null)
                Users = new Dictionary<string, UserInfos>();
            if (UsersGroups == null)
                UsersGroups = new Dictionary<string, GroupSettings>();
            if (MyRulesPassword == null)
                MyRulesPassword = new PasswordRules();

            //Renvoi de la référence des groups sur chaque utilisateurs
            foreach (var U in Users.Values)
                U.OwningGroups = UsersGroups;

            MUserStatus = Status.None;
            mCurrentUser.Infos = new UserInfos();
            mCurrentUser.Id = string.Empty;

            // ImportUserData initialise à nouveau : les abonnements ne sont faits qu'une fois
            if (_eventsForwarded) return;
            _eventsForwarded = true;

            DisconnectUser.Tick += new CoreToolKit.Utilities.Timer.TickEventHandler(Disconnect);

            // Abonnements à ses propres évènement UserChanged => Permet de renvoyer les évènements de modifications
            UserConnected += new UserConnectedEventHandler((ManageUsers sender, User e) => { UserChanged?.Invoke(sender, e); });
            UserAdded += new UserAddedEventHandler((ManageUsers sender, User e) => { UserChanged?.Invoke(sender, e); });
            UserSaved += new UserSavedEventHandler((ManageUsers sender, User e) => { UserChanged?.Invoke(sender, e); });
            UserRulesChanged += new UserRulesChangedEventHandler((ManageUsers sender, User e) => { UserChanged?.Invoke(sender, e); });
            UserRemoved += new UserRemovedEventHandler((ManageUsers sender, User e) => { UserChanged?.Invoke(sender, e); });
            UserDisconnected += new UserDisconnectedEventHandler((ManageUsers sender, User e) => { UserChanged?.Invoke(sender, e); });
        }
        /// <summary>
        /// On tente de restaurer les données
        /// Si on est en mode data externe, alors on déclenche les évènements
        /// </summary>
        private void RestoreData()
        {
            if (serializationFormat == UserDataSerializationFormat.DataContract)
            {
                RestoreContractData();
                return;
            }

            if (_externalData == false)
            {
                //On vérifie que le dossier existe
                if (Directory.Exists(this.ApplicationPath + PathData))
                {
                    // On vérifie l'existence d'un fichier spécifique.
                    // Si o on tente de le charger en utilisant les paramètres utilisateur ( clé de cryptage et IV )
                    if (File.Exists(UsersDataFile))
                        this.Users = (Dictionary<string, UserInfos>)Debinarise(this.UsersDataFile, this.PrivateKey, this.PrivateIV) ?? throw new SerializationException(ErrMessDebinarise);

                    if (File.Exists(UsersGroupsDataFile))
                        this.UsersGroups = (Dictionary<string, GroupSettings>)Debinarise(this.UsersGroupsDataFile, this.PrivateKey, this.PrivateIV) ?? throw new SerializationException(ErrMessDebinarise);

                    if (File.Exists(PasswordRulesDataFile))
                        this.MyRulesPassword = (PasswordRules)Debinarise(this.PasswordRulesDataFile, this.PrivateKey, this.PrivateIV) ?? throw new SerializationException(ErrMessDebinarise);
                }
                //Si non, on créé tous simplement le dossier
                else
                {
                    Directory.CreateDirectory(this.ApplicationPath + PathData);
                }
            }
            else
                try
                {
                    string Data = "";
                    string DataG = "";
                    string DataP = "";
                    //On demande les données privée au propriétaire de la store data
                    DataToRestore?.Invoke(TypeOfData.User, out Data);
                    if (!string.IsNullOrEmpty(Data))
                        this.Users = (Dictionary<string, UserInfos>)DebinariseString(Data, this.PrivateKey, this.PrivateIV) ?? throw new SerializationException(ErrMessDebinarise);

                    DataToRestore?.Invoke(TypeOfData.Group, out DataG);
                    if (!string.IsNullOrEmpty(DataG))
                        this.UsersGroups = (Dictionary<string, GroupSettings>)DebinariseString(DataG, this.PrivateKey, this.PrivateIV) ?? throw new SerializationException(ErrMessDebinarise);

                    DataToRestore?.Invoke(TypeOfData.PasswordRules, out DataP);
                    if (!string.IsNullOrEmpty(DataP))
                        MyRulesPassword = (PasswordRules)DebinariseString(DataP, PrivateKey, PrivateIV) ?? throw new SerializationException(ErrMessDebinarise);
                }
                catch (Exception ex)
                {
                    _exceptionLogger.LogException(ex);
                    throw;
                }

        }
        /// <summary>
        /// Ajouter un utilisateur
        /// </summary>
        /// <param name="Id">Nom de l'utilisateur à ajouter</param>
        /// <param name="Password">Mot de passe à assigner à l'utilisateur</param>
        public void AddUser(string Id, UserInfos UI)
        {
            AddUser(Id, UI, this.MyRulesPassword);
        }
        /// <summary>
        /// Ajouter un utilisateur
        /// </summary>
        /// <param name="Id">Nom de l'utilisateur à ajouter</param>
        /// <param name="Password">Mot de passe à assigner à l'utilisateur</param>
        public void AddUser(User UI)
        {
            this.AddUser(UI.Id, UI.Infos);
        }
        /// <summary>
        /// Ajouter un utilisateur
        /// </summary>
        /// <param name="Id">Nom de l'utilisateur à ajouter</param>
        /// <param name="Password">Mot de passe à assigner à l'utilisateur</param>
        /// <param name="Rules">Règles à appliquer pour les mots de passe ( null = Règles appliquées auparavant )</param>
        public void AddUser(string Id, UserInfos UI, PasswordRules Rules)
        {
            if (!Users.ContainsKey(Id))
            {
                RetPasswordCheck Result = this.PasswordCheck(
                                                            UI.Password, 
                                                            this.MyRulesPassword.MinSize, 
                                                            this.MyRulesPassword.MinSpecialChar,
                                                            this.MyRulesPassword.MinCharInMaj);

                this.MResultCheckPassword = Result.Result;
                if (this.MResultCheckPassword != EnumPasswordCheck.Good)
                {
                    this.MUserStatus = Status.PasswordDenied;
                    return;
                }

                // On crypte le mot de passe de l'utilisateur
                UI.Password = this.serializationFormat == UserDataSerializationFormat.DataContract
                    ? PasswordHash.Create(UI.Password)
                    : _externalData == false
                        ? Utilities.Encryption.CryptString(UI.Password)
                        : Utilities.Encryption.CryptString(UI.Password, this.PrivateKey, this.PrivateIV);
                UI.mDateOfCreation = DateTime.Now;
                UI.mPasswordChange = DateTime.Now;
                UI.mMustChange = (Rules ?? this.MyRulesPassword).User_MustChanged;
                UI.mOccurenceChange = (Rules ?? this.MyRulesPassword).OccurPasswordChange;
                UI.OwningGroups = UsersGroups;
                // ajout de l'utilisateur
                Users.Add(Id, UI);
                //On sauvegarde le fichier avec les informations
                if (_externalData == false)
                    Binarise(Users, UsersDataFile, this.PrivateKey, this.PrivateIV);
                else
                {
                    DataToSave?.Invoke(TypeOfData.User, BinariseString(this.Users, this.PrivateKey, this.PrivateIV));
                }
                this.MUserStatus = Status.IsAdded;
                //On déclenche l'évènement
                UserAdded?.Invoke(this, new User(Id, Users[Id].Clone()));
            }
            else
                this.MUserStatus = Status.IsCanceled;
        }
        /// <summary>
        /// Sauvegarde les paramètres de l'utilisateur
        /// NOTE : Le mot de passe est inchangé.
        ///       Un changement de Utilisateur.Password = "XXX"
        ///       ne répercutera pas le nouveau password.
        ///       Utilisé Remove, AddUser pour ce cas
        /// </summary>
        /// <param name="Id">Nom de l'utilisateur dont on désire sauvegarder les propriétés</param>
        public void SaveUser(User User)
        {
            if (Users.ContainsKey(User.Id))
            {
                string OldPassword = Users[User.Id].Password;
                Users[User.Id] = User.Infos;
                // on réaffecte le bon password car on ne peut pas le changer ici
                Users[User.Id].Password = OldPassword;

                // Sauvegarde
                //On sauvegarde le fichier avec les informations
                if (_externalData == false)
                    Binarise(Users, UsersDataFile, this.PrivateKey, this.PrivateIV);
                else
                    DataToSave?.Invoke(TypeOfData.User, BinariseString(this.Users, this.PrivateKey, this.PrivateIV));

                this.MUserStatus = Status.Completed;
                //On déclenche l'évènement
                UserSaved?.Invoke(this, User);
            }
            else
                this.MUserStatus = Status.NotExist;
        }
        /// <summary>
        /// Retirer un utilisateur
        /// </summary>
        /// <param name="Id">Nom de l'utilisateur à retirer</param>
        public void RemoveUser(string Id)
        {
            if (Users.ContainsKey(Id))
            {
                UserInfos U = Users[Id].Clone();
                Users.Remove(Id);

                //Sauvegarde des informations
                if (_externalData == false)
                    Binarise(Users, UsersDataFile, this.PrivateKey, this.PrivateIV);
                else
                    DataToSave?.Invoke(TypeOfData.User, BinariseString(this.Users, this.PrivateKey, this.PrivateIV));

                // notification évènement
                this.MUserStatus = Status.IsRemoved;
                UserRemoved?.Invoke(this, new User(Id, U));
            }
            else
                this.MUserStatus = Status.IsCanceled;
        }
        /// <summary>
        /// Ajouter un groupe d'utilisateurs
        /// </summary>
        /// <param name="Name">Nom de l'utilisateur à ajouter</param>
        /// <param name="Settings">Réglages sur le groupe d'utilisateurs ( On ne peut modifier les privilèges d'un utilisateur individuellement )</param>
        public void AddGroup(string Name, GroupSettings Settings)
        {
            if (!UsersGroups.ContainsKey(Name))
            {
                UsersGroups.Add(Name, Settings);

                //Sauvegarde des informations
                //On sauvegarde le fichier avec les informations
                if (_externalData == false)
                    Binarise(UsersGroups, UsersGroupsDataFile, this.PrivateKey, this.PrivateIV);
                else
                    DataToSave?.Invoke(TypeOfData.Group, BinariseString(this.UsersGroups, this.PrivateKey, this.PrivateIV));

                // notification évènement
                GroupAdded?.Invoke(this, new Group(Name, Settings));
            }
        }
        public void AddGroup(Group Group)
        {
            this.AddGroup(Group.Id, Group.Infos);
        }
        /// <summary>
        /// Retirer un groupe d'utilisateurs
        /// </summary>
        /// <param name="Name">Nom du groupe à retirer</param>
        public void RemoveGroup(string Name)
        {
            if (UsersGroups.ContainsKey(Name))
            {
                // On vérifie que le groupe n'est pas affilié à un utilisateur
                foreach (var Item in Users)
                {
                    foreach (var I in Item.Value.Group)
                    {
                        if ((I ?? "") == (Name ?? ""))
                            return;
                    }
                }

                UsersGroups.Remove(Name);

                //Sauvegarde des informations
                //On sauvegarde le fichier avec les informations
                if (_externalData == false)
                    Binarise(UsersGroups, UsersGroupsDataFile, this.PrivateKey, this.PrivateIV);
                else
                    DataToSave?.Invoke(TypeOfData.Group, BinariseString(this.UsersGroups, this.PrivateKey, this.PrivateIV));

                // notification évènement
                GroupRemoved?.Invoke(this, Name);
            }
        }
        /// <summary>
        /// Connecter un utilisateur
        /// </summary>
        /// <param name="Id">Nom de l'utilisateur à connecter</param>
        /// <param name="Password">Mot de passe de connection</param>
        /// <returns>True si la connection à réussi</returns>
        public bool Connect(string Id, string Password)
        {
            mCurrentUser = new User("", new UserInfos());
            //On vérifie l'existence de l'utilisateur
            //Ensuite on vérifie que le mot de passe soit valable
            if (Users.ContainsKey(Id) && !Users[Id].IsLock)
            {
                // On décrypte le mot de passe contenue dans notre storedata
                string Pass = serializationFormat == UserDataSerializationFormat.DataContract
                    ? null
                    : _externalData == false
                        ? Utilities.Encryption.DecryptString(Users[Id].Password)
                        : Utilities.Encryption.DecryptString(Users[Id].Password, this.PrivateKey, this.PrivateIV);
                if (serializationFormat == UserDataSerializationFormat.DataContract
                    ? CoreToolKit.UsersManagement.PasswordHash.Verify(Password, Users[Id].Password)
                    : Password == Pass)
                {
                    //On repasse le nombre de tentatives à 0
                    Users[Id].NumberOfLoginAttemps = 0;
                    // On load les informations dans le store data
                    this.mCurrentUser.Id = Id;
                    this.mCurrentUser.Infos = this.Users[Id].Clone();
                    //On conserve la date de dernière connexion
                    Users[Id].MLastConnection = DateTime.Now;

                    //On sauvegarde le fichier avec les informations
                    if (_externalData == false)
                        Binarise(Users, UsersDataFile, this.PrivateKey, this.PrivateIV);
                    else
                        DataToSave?.Invoke(TypeOfData.User, BinariseString(this.Users, this.PrivateKey, this.PrivateIV));

                    DisconnectUser.Abort();
                    DisconnectUser.Interval = mCurrentUser.Infos.TimeBeforeDisconnect;
                    if (!mCurrentUser.Infos.NeverDisconnectUser)
                        DisconnectUser.Start();

                    UserConnected?.Invoke(this, this.mCurrentUser);

                    //On vérifie si le mot de passe à expiré
                    if (PasswordExpired(this.mCurrentUser.Infos))
                        UserPasswordExpired?.Invoke(this, this.mCurrentUser);

                    return true;
                }
                else
                {
                    // On incrémente ici le nombre de tentatives de connexion,
                    // Ensuite, s'il est trop élévé, on verrouille l'utilisateur
                    if (this.EnableCheckLoginAttemps & Users[Id].NumberOfLoginAttemps > this.MaxLoginAttempts)
                    {
                        Users[Id].IsLock = true;
                        if (_externalData == false)
                            Binarise(Users, UsersDataFile, this.PrivateKey, this.PrivateIV);
                        else
                            DataToSave?.Invoke(TypeOfData.User, BinariseString(this.Users, this.PrivateKey, this.PrivateIV));

                        
                    }
                    else
                    {
                        if (this.EnableCheckLoginAttemps)
                        {
                            Users[Id].NumberOfLoginAttemps++;

                            //On sauvegarde le fichier avec les informations
                            if (_externalData == false)
                                Binarise(Users, UsersDataFile, this.PrivateKey, this.PrivateIV);
                            else
                                DataToSave?.Invoke(TypeOfData.User, BinariseString(this.Users, this.PrivateKey, this.PrivateIV));
                        }
                        
                    }
                    return false;
                }
            }
            else
                return false;
        }
        /// <summary>
        /// Déconnecte l'utilisateur
        /// </summary>
        public void Disconnect()
        {
            if (Users.ContainsKey(mCurrentUser.Id))
            {
                Users[mCurrentUser.Id].MDeconnection = DateTime.Now;

                //On sauvegarde le fichier avec les informations
                if (_externalData == false)
                    Binarise(Users, UsersDataFile, this.PrivateKey, this.PrivateIV);
                else
                    DataToSave?.Invoke(TypeOfData.User, BinariseString(this.Users, this.PrivateKey, this.PrivateIV));
            }

            DisconnectUser.Abort();

            UserDisconnected?.Invoke(this, mCurrentUser);

            mCurrentUser = new User("", new UserInfos());
        }
        /// <summary>
        /// Permet de dé-vérouiller un utilisateur
        /// </summary>
        /// <param name="Id"></param>
        public void UnlockUser(string Id)
        {
            if (Users.ContainsKey(Id))
            {
                Users[Id].IsLock = false;
                Users[Id].NumberOfLoginAttemps = 0;

                //On sauvegarde le fichier avec les informations
                if (_externalData == false)
                    Binarise(Users, UsersDataFile, this.PrivateKey, this.PrivateIV);
                else
                    DataToSave?.Invoke(TypeOfData.User, BinariseString(this.Users, this.PrivateKey, this.PrivateIV));
            }
        }
        /// <summary>
        /// Permet de vérouiller un utilisateur
        /// </summary>
        /// <param name="Id"></param>
        public void LockUser(string Id)
        {
            if (Users.ContainsKey(Id))
            {
                Users[Id].IsLock = true;
                Users[Id].NumberOfLoginAttemps = 0;

                //On sauvegarde le fichier avec les informations
                if (_externalData == false)
                    Binarise(Users, UsersDataFile, this.PrivateKey, this.PrivateIV);
                else
                    DataToSave?.Invoke(TypeOfData.User, BinariseString(this.Users, this.PrivateKey, this.PrivateIV));
            }
        }
        /// <summary>
        /// Change le mot de passe d'un utilisateur
        /// </summary>
        /// <param name="Id">Nom de l'utilisateur à modifier</param>
        /// <param name="Password">Nouveau mot de passe</param>
        public void ChangePassword(string Id, string Password)
        {
            if (this._externalData)
            {
                this.MUserStatus = Status.IsCanceled;
                return;
            }
            //On vérifie l'existence de l'utilisateur
            //Ensuite on applique les informations
            if (Users.ContainsKey(Id))
            {
                UserInfos U = Users[Id];
                // on vérifie que les deux mot de passe sont identiques avant de procéder.
                if (Utilities.Encryption.DecryptString(U.Password) == Password)
                {
                    this.MResultCheckPassword = EnumPasswordCheck.IsEqual;
                    this.MUserStatus = Status.IsCanceled;
                    return;
                }
                //On vérifie que le Password fonctionne
                EnumPasswordCheck Result =
                    this.PasswordCheck(
                            Password,
                            this.MyRulesPassword.MinSize,
                            this.MyRulesPassword.MinSpecialChar,
                            this.MyRulesPassword.MinCharInMaj).Result;

                this.MResultCheckPassword = Result;
                if (Result == EnumPasswordCheck.Good)
                {
                    U.Password = Utilities.Encryption.CryptString(Password);
                    U.mPasswordChange = DateTime.Now;

                    //On sauvegarde le fichier avec les informations
                    if (_externalData == false)
                        Binarise(Users, UsersDataFile, this.PrivateKey, this.PrivateIV);
                    else
                        DataToSave?.Invoke(TypeOfData.User, BinariseString(this.Users, this.PrivateKey, this.PrivateIV));

                    this.MUserStatus = Status.Completed;
                }
                else
                    this.MUserStatus = Status.IsCanceled;
            }
            else
                this.MUserStatus = Status.NotExist;
        }
        /// <summary>
        /// Permet de changer les règles associées à l'utilisateur
        /// </summary>
        /// <param name="Id"></param>
        /// <param name="Rules"></param>
        public void ChangeRuleUser(string Id, PasswordRules Rules)
        {
            //On vérifie l'existence de l'utilisateur
            //Ensuite on applique les informations
            if (Users.ContainsKey(Id))
            {
                UserInfos U = Users[Id];
                U.mMustChange = Rules.User_MustChanged;
                U.mOccurenceChange = Rules.OccurPasswordChange;

                //On sauvegarde le fichier avec les informations
                if (_externalData == false)
                    Binarise(Users, UsersDataFile, this.PrivateKey, this.PrivateIV);
                else
                    DataToSave?.Invoke(TypeOfData.User, BinariseString(this.Users, this.PrivateKey, this.PrivateIV));
                this.MUserStatus = Status.Completed;

                // notification évènement
                UserRulesChanged?.Invoke(this, new User(Id, U.Clone()));
            }
            else
                this.MUserStatus = Status.NotExist;
        }
        /// <summary>
        /// Permet de changer les règles associées au groupe
        /// </summary>
        /// <param name="Id"></param>
        /// <param name="Rules"></param>
        public void ChangeRuleGroup(string Id, GroupSettings Settings)
        {
            if (UsersGroups.ContainsKey(Id))
            {
                GroupSettings U = UsersGroups[Id];
                U.MustChange = Settings.MustChange;
                U.Occurence = Settings.Occurence;

                UsersGroups[Id] = U;

                //On sauvegarde le fichier avec les informations
                if (_externalData == false)
                    Binarise(UsersGroups, UsersGroupsDataFile, this.PrivateKey, this.PrivateIV);
                else
                    DataToSave?.Invoke(TypeOfData.Group, BinariseString(this.UsersGroups, this.PrivateKey, this.PrivateIV));

                // notification évènement
                GroupRulesChanged?.Invoke(this, new Group(Id, Settings));
            }
        }
        /// <summary>
        /// Permet de changer les règles définissant les conditions des mots de passe.
        /// </summary>
        /// <param name="NewRules"></param>
        public void SetRulesPassword(PasswordRules NewRules)
        {
            MyRulesPassword = NewRules;

            // On sauvegarde dans tous les cas les nouvelles règles de mot de passe
            //On sauvegarde le fichier avec les informations
            if (_externalData == false)
            {
                Binarise(Users, UsersDataFile, this.PrivateKey, this.PrivateIV);
                Binarise(UsersGroups, UsersGroupsDataFile, this.PrivateKey, this.PrivateIV);
                Binarise(MyRulesPassword, PasswordRulesDataFile, this.PrivateKey, this.PrivateIV);
            }
            else
            {
                DataToSave?.Invoke(TypeOfData.User, BinariseString(this.Users, this.PrivateKey, this.PrivateIV));
                DataToSave?.Invoke(TypeOfData.Group, BinariseString(this.UsersGroups, this.PrivateKey, this.PrivateIV));
                DataToSave?.Invoke(TypeOfData.PasswordRules, BinariseString(this.MyRulesPassword, this.PrivateKey, this.PrivateIV));
            }
            // notification évènement
            GlobalRulesChanged?.Invoke(this, NewRules);
        }
        /// <summary>
        /// /// 
        /// Vérifie la fiabilité d'un mot de passe
        /// </summary>
        /// <param name="Password">Mot de passe à vérifier</param>
        /// <param name="MinSize">Taille minimum souhaitée</param>
        /// <param name="MinSpecialChar">Caractère spéciaux minimum souhaité</param>
        /// <param name="MinCharInMaj">Caractères en majuscules souhaités</param>
        /// <param name="StrProhibed">Souhaitez ajouter des mots banis ? Entrez les ici... Ex: "123","qwerty","azerty"...</param>
        /// <returns>
        ///     Strength : Niveau de fiabilité du mot de passe | 
        ///     MinAsked : Taille min du mot de passe ou nombre de caractères miminum en majuscule nécessaires en cas d'échec
        /// </returns>
        public RetPasswordCheck PasswordCheck(
                                              string Password,
                                              int MinSize,
                                              int MinSpecialChar,
                                              int MinCharInMaj,
                                              string[] StrProhibed = null)
        {
            // On vérifie la taille minimum du Pass
            if (string.IsNullOrEmpty(Password) || Password.Length < MinSize)
                return new RetPasswordCheck { Result = EnumPasswordCheck.TooShort, MinAsked = MinSize };

            //On vérifie que l'on a un nombre suffisant de caractères spéciaux
            string pattern = @"[!@#$%^&*()_+=|}{';:?/>.<,`~\[\]\\-]";
            int strengthControl = Regex.Matches(Password, pattern).Count;
            if (strengthControl < MinSpecialChar)
                return new RetPasswordCheck { Result = EnumPasswordCheck.SpecialCharMiss, MinAsked = MinSpecialChar };

            // On vérifie que l'on a bien le nombre minimum de majuscules dans le Pass
            int Maj = 0;
            foreach (char C in Password)
            {
                if (char.IsUpper(C))
                    Maj++;
            }
            if (Maj < MinCharInMaj)
                return new RetPasswordCheck { Result = EnumPasswordCheck.MajMiss, MinAsked = MinCharInMaj };

            //Banned string Object
            string[] BannedString = new string[] { "123", "abc", "qwerty", "azerty" };
            if (StrProhibed != null)
                BannedString = BannedString.Concat(StrProhibed).ToArray();

            foreach (string Str in BannedString)
            {
                if (Password.Contains(Str))
                    return new RetPasswordCheck { Result = EnumPasswordCheck.Prohibed, MinAsked = 0 };
            }

            // On vérifie enfin que ce mot de passe ne soit pas très répétitif
            Dictionary<string, int> D = new Dictionary<string, int>();
            foreach (char C in Password)
            {
                if (D.ContainsKey(C.ToString()))
                    D[C.ToString()] += 1;
                else
                    D.Add(C.ToString(), 1);
            }
            foreach (KeyValuePair<string, int> V in D)
            {
                // Si un caractère est contenu plus de 50% du nombre total
                if ((100.0 / Password.Length * V.Value) > 50.0)
                    return new RetPasswordCheck { Result = EnumPasswordCheck.IsEqual, MinAsked = 0 };
            }

            return new RetPasswordCheck { Result = EnumPasswordCheck.Good, MinAsked = 0 };
        }
        /// <summary>
        /// Vérifie la fiabilité d'un mot de passe
        /// USE GLOBAL SETTINGS
        /// </summary>
        /// <param name="Password">Mot de passe à vérifier</param>
        /// <param name="PasswordRules">Règles de vérification des mots de passes</param>
        /// <param name="StrProhibed">Souhaitez ajouter des mots banis ? Entrez les ici... Ex: "123","qwerty","azerty"...</param>
        /// <returns>
        ///     Strength : Niveau de fiabilité du mot de passe | 
        ///     MinAsked : Taille min du mot de passe ou nombre de caractères miminum en majuscule nécessaires en cas d'échec
        /// </returns>
        public RetPasswordCheck PasswordCheck(string Password, PasswordRules PasswordRules, string[] StrProhibed = null)
        {
            return PasswordCheck(Password, PasswordRules.MinSize, PasswordRules.MinSpecialChar, PasswordRules.MinCharInMaj, StrProhibed);
        }
        /// <summary>
        /// Vérifie la fiabilité d'un mot de passe
        /// USE GLOBAL SETTINGS
        /// </summary>
        /// <param name="Password">Mot de passe à vérifier</param>
        /// <param name="StrProhibed">Souhaitez ajouter des mots banis ? Entrez les ici... Ex: "123","qwerty","azerty"...</param>
        /// <returns>
        ///     Strength : Niveau de fiabilité du mot de passe | 
        ///     MinAsked : Taille min du mot de passe ou nombre de caractères miminum en majuscule nécessaires en cas d'échec
        /// </returns>
        public RetPasswordCheck PasswordCheck(string Password, string[] StrProhibed = null)
        {
            return PasswordCheck(Password, GlobalPasswordRules.MinSize, GlobalPasswordRules.MinSpecialChar, GlobalPasswordRules.MinCharInMaj, StrProhibed);
        }



        /// <summary>
        /// Méthode pour la binarisation des unités
        /// </summary>
        /// <param name="Data">Information à sérialiser</param>
        /// <param name="Dest">Destination du fichier des unités à créer</param>
        private void Binarise(object Data, string Dest, string Key, string IV)
        {
            try
            {
                //Formater binaire pour la sauvegarde des data
                BinaryFormatter Formatter = new BinaryFormatter();
                MemoryStream MemoryData = new MemoryStream();
                Formatter.Serialize(MemoryData, Data);
                byte[] EncryptedData = Utilities.Encryption.EncryptStringToBytes(Convert.ToBase64String(MemoryData.ToArray()), Convert.FromBase64String(Key), Convert.FromBase64String(IV));

                using (FileStream dataArchive = new FileStream(Dest, FileMode.Create))
                {
                    dataArchive.Write(EncryptedData, 0, EncryptedData.Length);
                }
            }
            catch (Exception ex)
            {
                _exceptionLogger.LogException(ex);
            }
        }

        private string BinariseString(object Data, string Key, string IV)
        {
            if (serializationFormat == UserDataSerializationFormat.DataContract)
                return SerializeContractData(Data, Key, IV);

            string SData = "";
            try
            {
                //Formater binaire pour la sauvegarde des data
                BinaryFormatter Formatter = new BinaryFormatter();
                MemoryStream MemoryData = new MemoryStream();
                Formatter.Serialize(MemoryData, Data);
                SData = Convert.ToBase64String(Utilities.Encryption.EncryptStringToBytes(Convert.ToBase64String(MemoryData.ToArray()), Convert.FromBase64String(Key), Convert.FromBase64String(IV)));
            }
            catch (Exception ex)
            {
                _exceptionLogger.LogException(ex);
            }
            return SData;
        }
        /// <summary>
        /// Méthode pour la débinarisation des informations
        /// </summary>
        /// <param name="File">File à lire</param>
        /// <returns>resultat : Unités sous forme d'objet ( Dictionnary(Of String, Unite) ) -> Return Object</returns>
        private object Debinarise(string File, string Key, string IV)
        {
            object result = null;
            try
            {
                //Formater binaire pour la lecture des data
                BinaryFormatter Formatter = new BinaryFormatter();

                byte[] Files = Convert.FromBase64String(CoreToolKit.Utilities.Encryption.DecryptStringFromBytes(System.IO.File.ReadAllBytes(File), Convert.FromBase64String(Key), Convert.FromBase64String(IV)));
                MemoryStream DataFile = new MemoryStream(Files);
                result = (Object)Formatter.Deserialize(DataFile);
            }
            catch (Exception ex)
            {
                this._exceptionLogger.LogException(ex);
            }
            return result;
        }
        private object DebinariseString(string FileStr, string Key, string IV)
        {
            if (serializationFormat == UserDataSerializationFormat.DataContract)
                return DeserializeContractData(FileStr, Key, IV);

            object result = null;
            try
            {
                //Formater binaire pour la lecture des data
                BinaryFormatter Formatter = new BinaryFormatter();

                byte[] Files = Convert.FromBase64String(CoreToolKit.Utilities.Encryption.DecryptStringFromBytes(Convert.FromBase64String(FileStr), Convert.FromBase64String(Key), Convert.FromBase64String(IV)));
                MemoryStream DataFile = new MemoryStream(Files);
                result = (Object)Formatter.Deserialize(DataFile);
            }
            catch (Exception ex)
            {
                this._exceptionLogger.LogException(ex);
            }
            return result;
        }
        /// <summary>
        /// Permet de récupérer la valeur cryptée pour renvoyer
        /// </summary>
        /// <param name="Password"></param>
        /// <returns></returns>
        public string GetCryptedPassword(string Password)
            => Convert.ToBase64String(Utilities.Encryption.EncryptStringToBytes(Password, Convert.FromBase64String(this.PrivateKey), Convert.FromBase64String(this.PrivateIV)));
        /// <summary>
        /// Vérifie si le mot de passe a expiré
        /// </summary>
        /// <param name="U"></param>
        /// <returns></returns>
        bool PasswordExpired(UserInfos U)
        {
            if (U.MustChange)
            {
                double NbDaysSincePasswordChange = DateTime.Now.Subtract(U.PasswordChange).Days;
                double NbDaysUsPasswordMaxOccurence = U.OccurenceChange.Days;
                if (NbDaysSincePasswordChange > NbDaysUsPasswordMaxOccurence)
                    return true;

                double NbDaysGroupPasswordMaxOccurence;
                //Vérification des groupes ainsi que les droits, on récupère le plus strict
                foreach (var G in U.Group)
                {
                    if (UsersGroups.ContainsKey(G))
                    {
                        NbDaysGroupPasswordMaxOccurence = UsersGroups[G].Occurence.Days;
                        if (UsersGroups[G].MustChange)
                            if (NbDaysSincePasswordChange > NbDaysGroupPasswordMaxOccurence)
                                return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Permet de réinitialiser le timer de déconnexion
        /// </summary>
        public void TimerReset()
            => this.DisconnectUser.Reset();

        /// <summary>
        /// Permet d'exporter les données dans un fichier crypté .zip contenant X Fichiers appartenant au user
        /// </summary>
        /// <param name="Destination">Chemin du fichier</param>
        /// <param name="Password">Password pour lire les data</param>
        public ResultImportExportData ExportUserData(string Destination, string Password)
        {
            if (this._externalData)
                return ResultImportExportData.Canceled;
            if (string.IsNullOrEmpty(Password))
                return ResultImportExportData.BadPassword;

            if (!AccessTools.HasWriteAccess(Destination))
                return ResultImportExportData.AccessDenied;

            // Création d'un dossier temp pour isoler le fichier binaire
            string tempDirectory = System.IO.Path.Combine(System.IO.Path.GetTempPath(), System.IO.Path.GetRandomFileName());
            System.IO.Directory.CreateDirectory(tempDirectory);
            // Les trois fichiers existent même si aucune règle ni aucun groupe n'a encore été enregistré
            Binarise(Users, UsersDataFile, this.PrivateKey, this.PrivateIV);
            Binarise(UsersGroups, UsersGroupsDataFile, this.PrivateKey, this.PrivateIV);
            Binarise(MyRulesPassword, PasswordRulesDataFile, this.PrivateKey, this.PrivateIV);
            System.IO.File.Copy(UsersDataFile, System.IO.Path.Combine(tempDirectory, "File1"));
            System.IO.File.Copy(UsersGroupsDataFile, System.IO.Path.Combine(tempDirectory, "File2"));
            System.IO.File.Copy(PasswordRulesDataFile, System.IO.Path.Combine(tempDirectory, "File3"));

            IO.Zip.ZipFolderWithPassword(tempDirectory, System.IO.Path.Combine(Destination, "Export_UserData.zip"), Password);

            return ResultImportExportData.Success;
        }
        /// <summary>
        /// Permet d'importer des données cryptées dans un fichier .zip contenant X Fichiers appartenant au user
        /// </summary>
        /// <param name="Source">Chemin du fichier .zip</param>
        /// <param name="Password">Password pour lire les data</param>
        public ResultImportExportData ImportUserData(string Source, string Password)
        {
            if (this._externalData)
                return ResultImportExportData.Canceled;
            if (string.IsNullOrEmpty(Password))
                return ResultImportExportData.BadPassword;

            //Vérification du dossier de destination 
            string FTD = UsersDataFile;
            FTD = FTD.Replace(System.IO.Path.GetFileName(UsersDataFile), "");
            if (!AccessTools.ValidateDirectory(FTD, true, false))
                return ResultImportExportData.AccessDenied;

            //On peut sauvegarder les documents
            //On décrypte le fichier binaire
            CoreToolKit.IO.Zip.UnzipFolderWithPassword(Source, FTD, Password);
            // Les données existantes ne sont remplacées que si l'archive contient trois fichiers lisibles
            foreach (string F in new[] { "File1", "File2", "File3" })
                if (!System.IO.File.Exists(FTD + F) || Debinarise(FTD + F, this.PrivateKey, this.PrivateIV) == null)
                    return ResultImportExportData.Fail;

            if (System.IO.File.Exists(this.UsersDataFile))
                System.IO.File.Delete(UsersDataFile);
            if (System.IO.File.Exists(this.UsersGroupsDataFile))
                System.IO.File.Delete(UsersGroupsDataFile);
            if (System.IO.File.Exists(this.PasswordRulesDataFile))
                System.IO.File.Delete(PasswordRulesDataFile);

            System.IO.File.Move(FTD + $"File1", UsersDataFile);
            System.IO.File.Move(FTD + $"File2", UsersGroupsDataFile);
            System.IO.File.Move(FTD + $"File3", PasswordRulesDataFile);

            //On recharge les données
            this.Initialize();

            return ResultImportExportData.Success;
        }
        /// <summary>
        /// Utilisateur actuellement connecté
        /// </summary>
        public User CurrentUser => this.mCurrentUser;
        /// <summary>
        /// Liste d'utilisateurs
        /// </summary>
        /// <param name="Group">Permet de sélectionner uniquement ceux d'un groupe spécifique</param>
        /// <returns> Liste d'utilisateurs </returns>
        public List<User> get_UsersList(string Group = "")
        {
            List<User> RetList = new List<User>();

            UserInfos NewUI;
            foreach (KeyValuePair<string, UserInfos> Item in Users)
            {
                if (string.IsNullOrEmpty(Group))
                {
                    NewUI = Item.Value.Clone();
                    RetList.Add(new User { Id = Item.Key, Infos = NewUI });
                }
                else
                {
                    foreach (string I in Item.Value.Group)
                    {
                        if ((I ?? "") == (Group ?? ""))
                        {
                            NewUI = Item.Value.Clone();
                            RetList.Add(new User { Id = Item.Key, Infos = NewUI });
                            break;
                        }
                    }
                }
            }
            return RetList;
        }
        /// <summary>
        /// Liste de groupes
        /// </summary>
        /// <returns> Liste de groupes </returns>
        public List<Group> GroupsList
        {
            get
            {
                List<Group> RetList = new List<Group>();
                foreach (KeyValuePair<string, GroupSettings> Item in UsersGroups)
                {
                    RetList.Add(new Group { Id = Item.Key, Infos = Item.Value });
                }
                return RetList;
            }
        }
        /// <summary>
        /// Résultat de la dernière vérification de mot de passe
        /// </summary>
        public EnumPasswordCheck ResultCheckPassword
        {
            get { return MResultCheckPassword; }
        }
        /// <summary>
        /// Status actuel de l'utilisateur
        /// </summary>
        public Status UserStatus
        {
            get { return MUserStatus; }
        }
        /// <summary>
        /// Règles globales sur les mots de passes
        /// </summary>
        public PasswordRules GlobalPasswordRules
        {
            get { return MyRulesPassword; }
        }
        /// <summary>
        /// Permet la sauvegarde des logs erreurs
        /// </summary>
        public string PathExceptionLog
        {
            get => _pathExceptionLog;
            set
            {
                if (_pathExceptionLog != value)
                {
                    _pathExceptionLog = value;
                    _exceptionLogger.LogFilePath = value;
                }

            }
        }
        public CoreToolKit.Logging.ExceptionLogger ExceptionLogger
            => _exceptionLogger;

        public static bool RemoveData(string rootPath)
        {
            try
            {
                string usersDataFile  = rootPath + PathData + FileNameUser;
                string groupsDataFile = rootPath + PathData + FileNameGroup;
                string rulesDataFile  = rootPath + PathData + FileNamePasswordRule;

                if (File.Exists(usersDataFile))  File.Delete(usersDataFile);
                if (File.Exists(groupsDataFile)) File.Delete(groupsDataFile);
                if (File.Exists(rulesDataFile))  File.Delete(rulesDataFile);
                return true;
            }
            catch
            {
                return false;
            }
        }

                // Requêtes/opérations administrateur sur base restaurée externe.
        public bool ResetExternalPassword(string id, string password)
        {
            // Le contrat externe est désormais unique : données fournies par l'hôte + DataContract.
            if (!this._externalData || this.serializationFormat != UserDataSerializationFormat.DataContract)
                throw new InvalidOperationException("DataContract");
            if (string.IsNullOrWhiteSpace(id)) throw new ArgumentException("id");
            if (password == null) throw new ArgumentNullException(nameof(password));
            if (!this.Users.TryGetValue(id, out var user)) { this.MUserStatus = Status.NotExist; return false; }
            this.MResultCheckPassword = this.PasswordCheck(password, this.MyRulesPassword.MinSize, this.MyRulesPassword.MinSpecialChar, this.MyRulesPassword.MinCharInMaj).Result;
            if (this.MResultCheckPassword != EnumPasswordCheck.Good)
            {
                this.MUserStatus = Status.PasswordDenied;
                return false;
            }
            if (PasswordHash.Verify(password, user.Password))
            {
                this.MResultCheckPassword = EnumPasswordCheck.IsEqual;
                this.MUserStatus = Status.IsCanceled;
                return false;
            }

            var updated = user.Clone();
            updated.Password = PasswordHash.Create(password);
            updated.mPasswordChange = DateTime.Now;
            var serialized = this.BinariseString(new Dictionary<string, UserInfos>(this.Users)
            {
                [id] = updated
            }, this.PrivateKey, this.PrivateIV);
            this.DataToSave?.Invoke(TypeOfData.User, serialized);
            this.Users[id] = updated;
            this.MUserStatus = Status.Completed;
            return true;
        }

        public ManageUsers(Action<ManageUsers> dataRestore, string key, string iv,
                           UserDataSerializationFormat format)
        {
            if (format != UserDataSerializationFormat.LegacyBinary &&
                format != UserDataSerializationFormat.DataContract)
                throw new ArgumentOutOfRangeException(nameof(format));
            PrivateKey = key;
            PrivateIV = iv;
            serializationFormat = format;
            _externalData = true;
            if (dataRestore == null)
                throw new ArgumentNullException(nameof(dataRestore));
            dataRestore(this);
            Initialize();
        }

        private void RestoreContractData()
        {
            string data = string.Empty;
            DataToRestore?.Invoke(TypeOfData.User, out data);
            if (!string.IsNullOrEmpty(data))
                Users = (Dictionary<string, UserInfos>)DeserializeContractData(
                    data, PrivateKey, PrivateIV);

            DataToRestore?.Invoke(TypeOfData.Group, out data);
            if (!string.IsNullOrEmpty(data))
                UsersGroups = (Dictionary<string, GroupSettings>)
                    DeserializeContractData(data, PrivateKey, PrivateIV);

            DataToRestore?.Invoke(TypeOfData.PasswordRules, out data);
            if (!string.IsNullOrEmpty(data))
                MyRulesPassword = (PasswordRules)DeserializeContractData(
                    data, PrivateKey, PrivateIV);
        }

        private static string SerializeContractData(object data,
                                                    string key,
                                                    string iv)
        {
            var kind = data is Dictionary<string, UserInfos> ? "users"
                : data is Dictionary<string, GroupSettings> ? "groups"
                : data is PasswordRules ? "rules"
                : throw new SerializationException(
                    "Type de données utilisateur non autorisé.");
            var serializer = new DataContractSerializer(data.GetType());
            using (var ms = new MemoryStream())
            {
                serializer.WriteObject(ms, data);
                if (ms.Length > 4 * 1024 * 1024)
                    throw new SerializationException(
                        "Données utilisateur trop volumineuses.");
                var encrypted = Utilities.Encryption.EncryptStringToBytes(
                    Convert.ToBase64String(ms.ToArray()),
                    Convert.FromBase64String(key),
                    Convert.FromBase64String(iv));
                return "CTKDC1|" + kind + "|" + Convert.ToBase64String(encrypted);
            }
        }

        private static object DeserializeContractData(string value,
                                                      string key,
                                                      string iv)
        {
            if (value.Length > 8 * 1024 * 1024)
                throw new SerializationException(
                    "Données utilisateur trop volumineuses.");
            var parts = value.Split('|');
            if (parts.Length != 3 || parts[0] != "CTKDC1")
                throw new SerializationException(
                    "Format utilisateur inconnu ; conversion explicite requise.");
            Type type = parts[1] == "users" ? typeof(Dictionary<string, UserInfos>)
                : parts[1] == "groups"
                    ? typeof(Dictionary<string, GroupSettings>)
                : parts[1] == "rules" ? typeof(PasswordRules)
                : throw new SerializationException(
                    "Type utilisateur inconnu.");
            var bytes = Convert.FromBase64String(
                Utilities.Encryption.DecryptStringFromBytes(
                    Convert.FromBase64String(parts[2]),
                    Convert.FromBase64String(key),
                    Convert.FromBase64String(iv)));
            if (bytes.Length > 4 * 1024 * 1024)
                throw new SerializationException(
                    "Données utilisateur trop volumineuses.");
            var quotas = new System.Xml.XmlDictionaryReaderQuotas
            {
                MaxDepth = 64,
                MaxArrayLength = 100000,
                MaxStringContentLength = 1048576,
                MaxBytesPerRead = 4096,
                MaxNameTableCharCount = 16384
            };
            using (var stream = System.Xml.XmlDictionaryReader.CreateTextReader(
                bytes, quotas))
                return new DataContractSerializer(type,
                    new DataContractSerializerSettings
                    {
                        MaxItemsInObjectGraph = 100000
                    }).ReadObject(stream, true)
                       ?? throw new SerializationException(
                           "Données utilisateur absentes.");
        }

        /// <summary>
        /// Structure définissant les informations liées à l'utilisateur actuel
        /// </summary>
        public struct User
        {
            public string Id { get; set; }
            public UserInfos Infos { get; set; }
            public User(string id, UserInfos infos)
            {
                Id = id;
                Infos = infos;
            }
        }
        /// <summary>
        /// Structure définissant les informations liées au groupe actuel
        /// </summary>
        public struct Group
        {
            public string Id { get; set; }
            public GroupSettings Infos { get; set; }
            public Group(string id, GroupSettings infos)
            {
                Id = id;
                Infos = infos;
            }
        }

        /// <summary>
        /// Règles appliquées aux mots de passe
        /// </summary>
        [Serializable]
        public class PasswordRules
        {
            private int lMinCharInMaj;

            public bool User_MustChanged { get; set; }              // Le mot de passe doit il être changé
            public int MinSize { get; set; }                        // Taille minimum
            public int MinSpecialChar { get; set; }                 // Nombre minimum de caractères spéciaux
            /// <summary>
            /// Nombre minimum de majuscules ( doit rester inférieur à la taille minimum )
            /// </summary>
            public int MinCharInMaj
            {
                get => lMinCharInMaj;
                set
                {
                    if (value < MinSize)
                        lMinCharInMaj = value;
                }
            }
            public TimeSpan OccurPasswordChange { get; set; }       // Fréquence de changement du mot de passe

            public PasswordRules()
            {
                User_MustChanged = false;
                MinSize = 8;
                MinSpecialChar = 1;
                MinCharInMaj = 1;
                OccurPasswordChange = new TimeSpan(30, 0, 0, 0);
            }
            public PasswordRules(bool user_MustChanged, int minSize, int minSpecialChar, int minCharInMaj, TimeSpan occurPasswordChange)
            {
                User_MustChanged = user_MustChanged;
                MinSize = minSize;
                MinSpecialChar = minSpecialChar;
                MinCharInMaj = minCharInMaj;
                OccurPasswordChange = occurPasswordChange;
            }

            /// <summary>
            /// Génère un mot de passe aléatoire respectant les règles
            /// </summary>
            /// <returns>Mot de passe généré</returns>
            public string GenerateRandomPassword()
            {
                using (RandomNumberGenerator random = RandomNumberGenerator.Create())
                {
                    byte[] bytes = new byte[4];

                    // Tirage sans biais d'un entier entre 0 et maximum - 1
                    int NextRandom(int maximum)
                    {
                        uint limit = uint.MaxValue - uint.MaxValue % (uint)maximum;
                        uint value;
                        do
                        {
                            random.GetBytes(bytes);
                            value = BitConverter.ToUInt32(bytes, 0);
                        } while (value >= limit);
                        return (int)(value % (uint)maximum);
                    }

                    StringBuilder builder = new StringBuilder();
                    // Majuscules
                    for (int i = 0; i < MinCharInMaj; i++)
                        builder.Append((char)('A' + NextRandom(26)));

                    // Caractères spéciaux
                    string specialChars = "!@#$%^&*()-_=+[]{}|;:,.<>?/";
                    for (int i = 0; i < MinSpecialChar; i++)
                        builder.Append(specialChars[NextRandom(specialChars.Length)]);

                    // Complément en minuscules et chiffres
                    while (builder.Length < MinSize)
                    {
                        if (NextRandom(2) == 0)
                            builder.Append((char)('a' + NextRandom(26)));
                        else
                            builder.Append((char)('0' + NextRandom(10)));
                    }

                    // Mélange des caractères
                    char[] chars = builder.ToString().ToCharArray();
                    for (int i = chars.Length - 1; i > 0; i--)
                    {
                        int j = NextRandom(i + 1);
                        char tmp = chars[i];
                        chars[i] = chars[j];
                        chars[j] = tmp;
                    }
                    return new string(chars);
                }
            }
        }

        /// <summary>
        /// Informations liées à un utilisateur
        /// </summary>
        [Serializable]
        public class UserInfos
        {
            private string mPassword;
            [OptionalField]
            private byte[] mProfileIcon;
            [NonSerialized]
            internal Dictionary<string, GroupSettings> OwningGroups;
            private string mPrivileges;
            private string mMail;
            protected internal bool IsLock;
            protected internal int NumberOfLoginAttemps;
            protected internal DateTime MLastConnection;
            protected internal DateTime MDeconnection;
            protected internal DateTime mDateOfCreation;
            protected internal DateTime mPasswordChange;
            protected internal bool mMustChange;
            protected internal TimeSpan mOccurenceChange;

            public object AnyOthersDataToStore;                     // Données libres à stocker

            /// <summary>
            /// Icône du profil ( 64 Ko maximum )
            /// </summary>
            public byte[] ProfileIcon
            {
                get
                {
                    if (mProfileIcon != null)
                        return (byte[])mProfileIcon.Clone();
                    return null;
                }
                set
                {
                    if (value != null && value.Length > 65536)
                        throw new ArgumentOutOfRangeException(nameof(value));
                    mProfileIcon = value == null ? null : (byte[])value.Clone();
                }
            }

            public List<object> AccessDenied { get => lAccessDenied; }
            public void AddAccessDenied(object Item, ref System.EventHandler ObjDereferenceEvent)
            {
                //Souscription descendante à l'évènement ObjDereferenceEvent
                ObjDereferenceEvent += new System.EventHandler((object s, System.EventArgs e) =>
                {
                    lAccessDenied.Remove(Item);
                });

                lAccessDenied.Add(Item);
            }
            public void RemoveAccessDenied(object Item)
            {
                lAccessDenied.Remove(Item);
            }

            public List<object> AccessAuthorized { get => lAccessAuthorized; }
            public bool NeverDisconnectUser { get; set; }           // L'utilisateur n'est jamais déconnecté automatiquement
            public void AddAccessAuthorized(object Item, ref System.EventHandler ObjDereferenceEvent)
            {
                //Souscription descendante à l'évènement ObjDereferenceEvent
                ObjDereferenceEvent += new System.EventHandler((object s, System.EventArgs e) =>
                {
                    lAccessAuthorized.Remove(Item);
                });

                lAccessAuthorized.Add(Item);
            }
            public void RemoveAccessAuthorized(object Item)
            {
                lAccessAuthorized.Remove(Item);
            }

            public string Password
            {
                get { return mPassword; }
                set { mPassword = value; }
            }
            public List<string> Group
            {
                get { return mGroup; }
                set { mGroup = value; }
            }
            public string Privileges
            {
                get { return mPrivileges; }
                set { mPrivileges = value; }
            }
            public string Mail
            {
                get { return mMail; }
                set { mMail = value; }
            }
            public DateTime DateOfCreation => mDateOfCreation;
            public DateTime PasswordChange => mPasswordChange;
            public bool MustChange => mMustChange;
            public TimeSpan OccurenceChange => mOccurenceChange;
            /// <summary>
            /// Indique si le mot de passe a expiré ( règles utilisateur puis groupes )
            /// </summary>
            public bool PasswordExpired
            {
                get
                {
                    if (mMustChange)
                    {
                        long NbDaysSincePasswordChange = DateTime.Now.Subtract(mPasswordChange).Days;
                        if (NbDaysSincePasswordChange > mOccurenceChange.Days)
                            return true;

                        GroupSettings G;
                        foreach (string Name in this.Group)
                        {
                            if (OwningGroups != null && OwningGroups.ContainsKey(Name))
                            {
                                G = OwningGroups[Name];
                                if (G.MustChange)
                                    if (NbDaysSincePasswordChange > G.Occurence.Days)
                                        return true;
                            }
                        }
                    }
                    return false;
                }
            }
            public DateTime LastConnection => MLastConnection;
            public DateTime LastDeconnection => MDeconnection;
            public bool AccountLocked => IsLock;

            private List<string> mGroup = new List<string>();
            [NonSerialized]
            private List<object> lAccessDenied = new List<object>();
            [NonSerialized]
            private List<object> lAccessAuthorized = new List<object>();
            // Les initialiseurs ne s'exécutent pas à la désérialisation
            [OnDeserialized]
            private void OnDeserialized(StreamingContext Context)
            {
                lAccessDenied = new List<object>();
                lAccessAuthorized = new List<object>();
            }

            public TimeSpan TimeBeforeDisconnect { get; set; } = new TimeSpan(0, 10, 0);   // Délai avant déconnexion automatique

            public UserInfos()
            {
                mOccurenceChange = new TimeSpan(365, 0, 0, 0);
            }

            /// <summary>
            /// Copie des informations de l'utilisateur
            /// </summary>
            /// <returns>Nouvelle instance</returns>
            public UserInfos Clone()
            {
                UserInfos U = new UserInfos();
                U.OwningGroups = OwningGroups;
                U.IsLock = IsLock;
                U.NumberOfLoginAttemps = NumberOfLoginAttemps;
                U.lAccessDenied = AccessDenied != null ? new List<object>(AccessDenied) : new List<object>();
                U.lAccessAuthorized = AccessAuthorized != null ? new List<object>(AccessAuthorized) : new List<object>();
                U.AnyOthersDataToStore = AnyOthersDataToStore;
                U.ProfileIcon = ProfileIcon;
                U.mDateOfCreation = DateOfCreation;
                U.Group = this.Group != null ? new List<string>(this.Group) : new List<string>();
                U.MLastConnection = LastConnection;
                U.MDeconnection = LastDeconnection;
                U.Mail = Mail;
                U.mMustChange = MustChange;
                U.NeverDisconnectUser = NeverDisconnectUser;
                U.mOccurenceChange = OccurenceChange;
                U.mPasswordChange = PasswordChange;
                U.Privileges = Privileges;
                U.TimeBeforeDisconnect = TimeBeforeDisconnect;
                return U;
            }
        }

        #region Enums

        /// <summary>
        /// Statut de l'utilisateur actuel
        /// </summary>
        public enum Status
        {
            /// <summary>
            /// Aucun statut
            /// </summary>
            None,
            /// <summary>
            /// Utilisateur Ajouté
            /// </summary>
            IsAdded,
            /// <summary>
            /// Utilisateur retiré
            /// </summary>
            IsRemoved,
            /// <summary>
            /// Utilisateur annulé
            /// </summary>
            IsCanceled,
            /// <summary>
            /// Mot de passe refusé
            /// </summary>
            PasswordDenied,
            /// <summary>
            /// Utilisateur bien enregistré
            /// </summary>
            Completed,
            /// <summary>
            /// Utilisateur inexistant
            /// </summary>
            NotExist
        }
        /// <summary>
        /// Résultat de vérification de mot de passe
        /// </summary>
        public enum EnumPasswordCheck
        {
            /// <summary>
            /// Non vérifié
            /// </summary>
            None,
            /// <summary>
            /// Le mot de passe est valable au regard des règles appliquées
            /// </summary>
            Good,
            /// <summary>
            /// Le mot de passe n'est pas assez long
            /// </summary>
            TooShort,
            /// <summary>
            /// Le nombre minimum de caractères spéciaux est insuffisant
            /// </summary>
            SpecialCharMiss,
            /// <summary>
            /// Le nombre de lettres majuscules est insuffisant
            /// </summary>
            MajMiss,
            /// <summary>
            /// Un mot banni a été détecté
            /// </summary>
            Prohibed,
            /// <summary>
            /// Trop de redondance au niveau des caractères utilisés
            /// </summary>
            IsEqual
        }
        /// <summary>
        /// Permet de retourner le résultat d'une vérification de mot de passe
        /// </summary>
        public struct RetPasswordCheck
        {
            /// <summary>
            /// Résultat de la vérification
            /// </summary>
            public EnumPasswordCheck Result;
            /// <summary>
            /// Limitation minimum appliqué
            /// </summary>
            public int MinAsked;
        }
        /// <summary>
        /// Enumération sur l'état d'execution de l'import/export de données
        /// </summary>
        public enum ResultImportExportData
        {
            /// <summary>
            /// Aucune opération réalisée
            /// </summary>
            None,
            /// <summary>
            /// Execution terminée
            /// </summary>
            Success,
            /// <summary>
            /// Echec de l'opération
            /// </summary>
            Fail,
            /// <summary>
            /// Execution annulée ou impossible
            /// </summary>
            Canceled,
            /// <summary>
            /// Droit d'accès insuffisants
            /// </summary>
            AccessDenied,
            /// <summary>
            /// Mauvais Password
            /// </summary>
            BadPassword
        }

        #endregion
        #region Delegates et évènements

        /// <summary>
        /// Enregistre une donnée avec son masque tel qu'il doit l'être
        /// </summary>
        /// <param name="typeOfData">Type de la donnée</param>
        /// <param name="data">Donnée à enregistrer</param>
        public delegate void DataToSaveEventHandler(TypeOfData typeOfData, string data);
        /// <summary>
        /// Renvoi une donnée avec son masque tel qu'il parvient
        /// </summary>
        /// <param name="typeOfData">Type de la donnée souhaitée</param>
        /// <param name="data">Donnée à récupérer</param>
        public delegate void DataToRestoredEvenHandler(TypeOfData typeOfData, out string data);

        //evènements utilisateurs
        public delegate void UserConnectedEventHandler(ManageUsers sender, User e);
        public delegate void UserAddedEventHandler(ManageUsers sender, User e);
        public delegate void UserSavedEventHandler(ManageUsers sender, User e);
        public delegate void UserRemovedEventHandler(ManageUsers sender, User e);
        public delegate void UserDisconnectedEventHandler(ManageUsers sender, User e);
        public delegate void UserRulesChangedEventHandler(ManageUsers sender, User e);

        // évènements globaux
        public delegate void UserChangedEventHandler(ManageUsers sender, User e);
        public delegate void GlobalRulesChangedEventHandler(ManageUsers sender, PasswordRules e);
        public delegate void GroupAddedEventHandler(ManageUsers sender,  Group e);
        public delegate void GroupRemovedEventHandler(ManageUsers sender, string e);
        public delegate void GroupRulesChangedEventHandler(ManageUsers sender,Group e);
        


        public delegate void UserPasswordExpiredEventHandler(ManageUsers sender, User e);
        #endregion

    }
}
