namespace Valrolor.Properties {
    using System.Globalization;
    
    #pragma warning disable 1591
    public static class ResWorkspaceTemplateEditor {
        private static readonly global::System.Resources.ResourceManager Manager = 
            new global::System.Resources.ResourceManager("Valrolor.Resources.ResWorkspaceTemplateEditor", typeof(ResWorkspaceTemplateEditor).Assembly);
        
        public static string Tree {
            get {
                return Manager.GetString("Tree", global::System.Globalization.CultureInfo.CurrentUICulture) ?? "Tree";
            }
        }
        
        public static string Properties {
            get {
                return Manager.GetString("Properties", global::System.Globalization.CultureInfo.CurrentUICulture) ?? "Properties";
            }
        }
        
        public static string Name {
            get {
                return Manager.GetString("Name", global::System.Globalization.CultureInfo.CurrentUICulture) ?? "Name";
            }
        }
        
        public static string Parent {
            get {
                return Manager.GetString("Parent", global::System.Globalization.CultureInfo.CurrentUICulture) ?? "Parent";
            }
        }
        
        public static string Path {
            get {
                return Manager.GetString("Path", global::System.Globalization.CultureInfo.CurrentUICulture) ?? "Path";
            }
        }
        
        public static string Directory {
            get {
                return Manager.GetString("Directory", global::System.Globalization.CultureInfo.CurrentUICulture) ?? "Directory";
            }
        }
        
        public static string File {
            get {
                return Manager.GetString("File", global::System.Globalization.CultureInfo.CurrentUICulture) ?? "File";
            }
        }
        
        public static string AddDirectory {
            get {
                return Manager.GetString("AddDirectory", global::System.Globalization.CultureInfo.CurrentUICulture) ?? "AddDirectory";
            }
        }
        
        public static string AddFile {
            get {
                return Manager.GetString("AddFile", global::System.Globalization.CultureInfo.CurrentUICulture) ?? "AddFile";
            }
        }
        
        public static string NewDirectory {
            get {
                return Manager.GetString("NewDirectory", global::System.Globalization.CultureInfo.CurrentUICulture) ?? "NewDirectory";
            }
        }
        
        public static string Apply {
            get {
                return Manager.GetString("Apply", global::System.Globalization.CultureInfo.CurrentUICulture) ?? "Apply";
            }
        }
        
        public static string ReplaceFile {
            get {
                return Manager.GetString("ReplaceFile", global::System.Globalization.CultureInfo.CurrentUICulture) ?? "ReplaceFile";
            }
        }
        
        public static string Rename {
            get {
                return Manager.GetString("Rename", global::System.Globalization.CultureInfo.CurrentUICulture) ?? "Rename";
            }
        }
        
        public static string Move {
            get {
                return Manager.GetString("Move", global::System.Globalization.CultureInfo.CurrentUICulture) ?? "Move";
            }
        }
        
        public static string Remove {
            get {
                return Manager.GetString("Remove", global::System.Globalization.CultureInfo.CurrentUICulture) ?? "Remove";
            }
        }
        
        public static string Copy {
            get {
                return Manager.GetString("Copy", global::System.Globalization.CultureInfo.CurrentUICulture) ?? "Copy";
            }
        }
        
        public static string Cut {
            get {
                return Manager.GetString("Cut", global::System.Globalization.CultureInfo.CurrentUICulture) ?? "Cut";
            }
        }
        
        public static string Paste {
            get {
                return Manager.GetString("Paste", global::System.Globalization.CultureInfo.CurrentUICulture) ?? "Paste";
            }
        }
        
        public static string Up {
            get {
                return Manager.GetString("Up", global::System.Globalization.CultureInfo.CurrentUICulture) ?? "Up";
            }
        }
        
        public static string Down {
            get {
                return Manager.GetString("Down", global::System.Globalization.CultureInfo.CurrentUICulture) ?? "Down";
            }
        }
        
        public static string Cancel {
            get {
                return Manager.GetString("Cancel", global::System.Globalization.CultureInfo.CurrentUICulture) ?? "Cancel";
            }
        }
        
        public static string Root {
            get {
                return Manager.GetString("Root", global::System.Globalization.CultureInfo.CurrentUICulture) ?? "Root";
            }
        }
        
        public static string RemovePrompt {
            get {
                return Manager.GetString("RemovePrompt", global::System.Globalization.CultureInfo.CurrentUICulture) ?? "RemovePrompt";
            }
        }
        
        public static string InvalidName {
            get {
                return Manager.GetString("InvalidName", global::System.Globalization.CultureInfo.CurrentUICulture) ?? "InvalidName";
            }
        }
        
        public static string Collision {
            get {
                return Manager.GetString("Collision", global::System.Globalization.CultureInfo.CurrentUICulture) ?? "Collision";
            }
        }
        
        public static string InvalidTemplate {
            get {
                return Manager.GetString("InvalidTemplate", global::System.Globalization.CultureInfo.CurrentUICulture) ?? "InvalidTemplate";
            }
        }
        
        public static string ReadOnly {
            get {
                return Manager.GetString("ReadOnly", global::System.Globalization.CultureInfo.CurrentUICulture) ?? "ReadOnly";
            }
        }
        
        public static string FileSize {
            get {
                return Manager.GetString("FileSize", global::System.Globalization.CultureInfo.CurrentUICulture) ?? "FileSize";
            }
        }
    }
}
