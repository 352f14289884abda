/*
 * Exposes the installer's localized text as static string properties, each reading one entry from
 * the embedded resource table named ATMInstaller.Resources. A single ResourceManager is built on
 * first use and cached in a static field, and every string property goes through it, passing the
 * shared culture value. Setting Culture before any text is read changes the language of every
 * later lookup. The strings themselves are not cached here, so each property read performs a fresh
 * lookup.
 */
using System.Diagnostics;
using System.Globalization;
using System.Resources;
using System.Runtime.CompilerServices;
using ATMInstallerResources=ATMInstaller.Resources;
namespace ATMInstaller{
/// <summary>
/// The class is only a static access point. DebuggerNonUserCode makes the debugger treat its
/// members as external code, so stepping passes over these getters instead of into them.
/// </summary>
[
System.CodeDom.Compiler.GeneratedCodeAttribute(
    "System.Resources.Tools.StronglyTypedResourceBuilder", "15.0.0.0")]
[DebuggerNonUserCodeAttribute]
internal class Resources {
    
    /// <summary>
    /// Manager shared by every string property. It is null until ResourceManager is first read, and
    /// is then kept for the life of the process.
    /// </summary>
    private static ResourceManager resourceMan;
    
    /// <summary>
    /// Culture passed to every GetString call. While it is null, lookups use the current thread's
    /// UI culture, so by default the text follows the user's display language.
    /// </summary>
    private static CultureInfo resourceCulture;
    
    /// <summary>
    /// The instance constructor does nothing, because every member is static and an instance would
    /// carry no state.
    /// </summary>
    internal Resources() {
    }
    
    [System.ComponentModel.EditorBrowsableAttribute(
        System.ComponentModel.EditorBrowsableState.Advanced)]
    internal static ResourceManager ResourceManager {
        get {
            // Only the first access takes this branch. Every later access returns the manager
            // already stored in resourceMan.
            if (((resourceMan == null) ))  {
                // The base name must match the embedded resource name exactly, or the first string
                // lookup throws MissingManifestResourceException. The alias resolves to this
                // class, so the assembly searched is the one that contains this code.
                ResourceManager temp = new System.Resources.ResourceManager(
                    "ATMInstaller.Resources", typeof(ATMInstallerResources).Assembly);
                // Storing the manager in the static field lets all later reads share it and its
                // internal cache of loaded resource sets.
                resourceMan = temp;
            }
            return resourceMan;
        }
    }
    
    /// <summary>
    /// Changes the language for every lookup at once. Set it before the first message is read,
    /// because strings already returned keep the text they had.
    /// </summary>
    [System.ComponentModel.EditorBrowsableAttribute(
        System.ComponentModel.EditorBrowsableState.Advanced)]
    internal static CultureInfo Culture {
        get {
            return resourceCulture;
        }
        // Assigning null restores the default, which is the current UI culture.
        set {
            resourceCulture = value;
        }
    }
    
    /// <summary>
    /// Each string property returns the entry whose key equals the property name. The entry is
    /// resolved for resourceCulture, falling back to parent cultures and then to the neutral
    /// resources. A key absent from every set yields null rather than an exception.
    /// </summary>
    internal static string Menu_RevertChoice {
        get {
            return ResourceManager.GetString("Menu_RevertChoice", resourceCulture);
        }
    }
    
    /// <summary>
    /// The key is a plain string literal, so renaming a resource entry means changing both the
    /// property name and this literal. A mismatched key still compiles but returns null at run
    /// time.
    /// </summary>
    internal static string Menu_RevertQuit {
        get {
            return ResourceManager.GetString("Menu_RevertQuit", resourceCulture);
        }
    }
    
    /// <summary>
    /// No getter in the Msg_ group formats its result. Any placeholders in the stored text must be
    /// filled by the caller, for example with string.Format.
    /// </summary>
    internal static string Msg_BackingUp {
        get {
            return ResourceManager.GetString("Msg_BackingUp", resourceCulture);
        }
    }
    
    internal static string Msg_BackupFailed {
        get {
            return ResourceManager.GetString("Msg_BackupFailed", resourceCulture);
        }
    }
    
    internal static string Msg_BadInstallAssembly {
        get {
            return ResourceManager.GetString("Msg_BadInstallAssembly", resourceCulture);
        }
    }
    
    internal static string Msg_ChooseBackupToRevert {
        get {
            return ResourceManager.GetString("Msg_ChooseBackupToRevert", resourceCulture);
        }
    }
    
    internal static string Msg_ConfiguringService {
        get {
            return ResourceManager.GetString("Msg_ConfiguringService", resourceCulture);
        }
    }
    
    /// <summary>
    /// Returns the stored text unchanged, so any error details shown with it have to be added by
    /// the code that displays it.
    /// </summary>
    internal static string Msg_FatalError {
        get {
            return ResourceManager.GetString("Msg_FatalError", resourceCulture);
        }
    }
    
    internal static string Msg_InstallComplete {
        get {
            return ResourceManager.GetString("Msg_InstallComplete", resourceCulture);
        }
    }
    
    internal static string Msg_InstallingService {
        get {
            return ResourceManager.GetString("Msg_InstallingService", resourceCulture);
        }
    }
    
    internal static string Msg_InstanceRemoved {
        get {
            return ResourceManager.GetString("Msg_InstanceRemoved", resourceCulture);
        }
    }
    
    internal static string Msg_Introduction {
        get {
            return ResourceManager.GetString("Msg_Introduction", resourceCulture);
        }
    }
    
    internal static string Msg_InvalidBackupChoice {
        get {
            return ResourceManager.GetString("Msg_InvalidBackupChoice", resourceCulture);
        }
    }
    
    internal static string Msg_NcrCleanup {
        get {
            return ResourceManager.GetString("Msg_NcrCleanup", resourceCulture);
        }
    }
    
    internal static string Msg_NcrGroupMissing {
        get {
            return ResourceManager.GetString("Msg_NcrGroupMissing", resourceCulture);
        }
    }
    
    internal static string Msg_NcrSetup {
        get {
            return ResourceManager.GetString("Msg_NcrSetup", resourceCulture);
        }
    }
    
    /// <summary>
    /// A lookup like this one with a culture such as fr-FR first tries fr-FR, then fr, then the
    /// neutral text. A translation missing from one level falls through to the next.
    /// </summary>
    internal static string Msg_NoBackupsToRevert {
        get {
            return ResourceManager.GetString("Msg_NoBackupsToRevert", resourceCulture);
        }
    }
    
    internal static string Msg_RefErrorLog {
        get {
            return ResourceManager.GetString("Msg_RefErrorLog", resourceCulture);
        }
    }
    
    internal static string Msg_RemovingBinaries {
        get {
            return ResourceManager.GetString("Msg_RemovingBinaries", resourceCulture);
        }
    }
    
    internal static string Msg_RemovingErrorLog {
        get {
            return ResourceManager.GetString("Msg_RemovingErrorLog", resourceCulture);
        }
    }
    
    internal static string Msg_RevertAborted {
        get {
            return ResourceManager.GetString("Msg_RevertAborted", resourceCulture);
        }
    }
    
    internal static string Msg_ServiceAlreadyInstalled {
        get {
            return ResourceManager.GetString("Msg_ServiceAlreadyInstalled", resourceCulture);
        }
    }
    
    internal static string Msg_ServiceInstallAborted {
        get {
            return ResourceManager.GetString("Msg_ServiceInstallAborted", resourceCulture);
        }
    }
    
    internal static string Msg_ServiceNotInstalled {
        get {
            return ResourceManager.GetString("Msg_ServiceNotInstalled", resourceCulture);
        }
    }
    
    internal static string Msg_ServiceParams {
        get {
            return ResourceManager.GetString("Msg_ServiceParams", resourceCulture);
        }
    }
    
    internal static string Msg_ServiceRunning {
        get {
            return ResourceManager.GetString("Msg_ServiceRunning", resourceCulture);
        }
    }
    
    internal static string Msg_ServiceStopped {
        get {
            return ResourceManager.GetString("Msg_ServiceStopped", resourceCulture);
        }
    }
    
    internal static string Msg_ServiceUnregistered {
        get {
            return ResourceManager.GetString("Msg_ServiceUnregistered", resourceCulture);
        }
    }
    
    internal static string Msg_SpecifiedConfigFileNotFound {
        get {
            return ResourceManager.GetString("Msg_SpecifiedConfigFileNotFound", resourceCulture);
        }
    }
    
    internal static string Msg_StartingService {
        get {
            return ResourceManager.GetString("Msg_StartingService", resourceCulture);
        }
    }
    
    internal static string Msg_UninstallingService {
        get {
            return ResourceManager.GetString("Msg_UninstallingService", resourceCulture);
        }
    }
    
    internal static string Msg_UnknownInput {
        get {
            return ResourceManager.GetString("Msg_UnknownInput", resourceCulture);
        }
    }
    
    internal static string Msg_UpdatingService {
        get {
            return ResourceManager.GetString("Msg_UpdatingService", resourceCulture);
        }
    }
    
    internal static string Msg_UserAck {
        get {
            return ResourceManager.GetString("Msg_UserAck", resourceCulture);
        }
    }
    
    /// <summary>
    /// The call is wrapped over two lines only for width. The key is still the single literal
    /// shown.
    /// </summary>
    internal static string Opt_AdminHostedServicesConfigFile_Help {
        get {
            return ResourceManager.GetString(
                "Opt_AdminHostedServicesConfigFile_Help", resourceCulture);
        }
    }
    
    internal static string Opt_AdminServiceConfigFile_Help {
        get {
            return ResourceManager.GetString(
                "Opt_AdminServiceConfigFile_Help", resourceCulture);
        }
    }
    
    internal static string Opt_FileServerConfigFile_Help {
        get {
            return ResourceManager.GetString("Opt_FileServerConfigFile_Help", resourceCulture);
        }
    }
    
    /// <summary>
    /// Opt_Help and Opt_HelpHelp are separate keys, so each resolves on its own and one can be
    /// translated without the other.
    /// </summary>
    internal static string Opt_Help {
        get {
            return ResourceManager.GetString("Opt_Help", resourceCulture);
        }
    }
    
    internal static string Opt_HelpHelp {
        get {
            return ResourceManager.GetString("Opt_HelpHelp", resourceCulture);
        }
    }
    
    internal static string Opt_InstallHelp {
        get {
            return ResourceManager.GetString("Opt_InstallHelp", resourceCulture);
        }
    }
    
    internal static string Opt_PlainUsage {
        get {
            return ResourceManager.GetString("Opt_PlainUsage", resourceCulture);
        }
    }
    
    internal static string Opt_PromptHelp {
        get {
            return ResourceManager.GetString("Opt_PromptHelp", resourceCulture);
        }
    }
    
    internal static string Opt_RestoreHelp {
        get {
            return ResourceManager.GetString("Opt_RestoreHelp", resourceCulture);
        }
    }
    
    /// <summary>
    /// Nothing in the Opt_ getters parses or validates their text; whatever the resource table
    /// holds for the key is returned as is.
    /// </summary>
    internal static string Opt_Uninstall {
        get {
            return ResourceManager.GetString("Opt_Uninstall", resourceCulture);
        }
    }
    
    internal static string Opt_UninstallHelp {
        get {
            return ResourceManager.GetString("Opt_UninstallHelp", resourceCulture);
        }
    }
    
    internal static string Opt_Vendor {
        get {
            return ResourceManager.GetString("Opt_Vendor", resourceCulture);
        }
    }
    
    internal static string Opt_VendorHelp {
        get {
            return ResourceManager.GetString("Opt_VendorHelp", resourceCulture);
        }
    }
    
    internal static string Opt_Version {
        get {
            return ResourceManager.GetString("Opt_Version", resourceCulture);
        }
    }
    
    internal static string Opt_VersionHelp {
        get {
            return ResourceManager.GetString("Opt_VersionHelp", resourceCulture);
        }
    }
    
    /// <summary>
    /// Prompt_ getters also return raw text. Reading the same property twice repeats the lookup,
    /// but it goes through the manager's cached resource set rather than reloading from the
    /// assembly.
    /// </summary>
    internal static string Prompt_AdminAgentInstall {
        get {
            return ResourceManager.GetString("Prompt_AdminAgentInstall", resourceCulture);
        }
    }
    
    internal static string Prompt_AdminAgentUninstall {
        get {
            return ResourceManager.GetString("Prompt_AdminAgentUninstall", resourceCulture);
        }
    }
    
    internal static string Prompt_AdminAgentUpdate {
        get {
            return ResourceManager.GetString("Prompt_AdminAgentUpdate", resourceCulture);
        }
    }
    
    internal static string Prompt_AtmAgentInstall {
        get {
            return ResourceManager.GetString("Prompt_AtmAgentInstall", resourceCulture);
        }
    }
    
    internal static string Prompt_AtmAgentUninstall {
        get {
            return ResourceManager.GetString("Prompt_AtmAgentUninstall", resourceCulture);
        }
    }
    
    internal static string Prompt_AtmAgentUpdate {
        get {
            return ResourceManager.GetString("Prompt_AtmAgentUpdate", resourceCulture);
        }
    }
    
    /// <summary>
    /// The call is wrapped for width like the other long keys, and the lookup is the same as in
    /// every other property.
    /// </summary>
    internal static string Prompt_RestoreOverFailedBackup {
        get {
            return ResourceManager.GetString(
                "Prompt_RestoreOverFailedBackup", resourceCulture);
        }
    }
    
    internal static string Prompt_Uninstall {
        get {
            return ResourceManager.GetString("Prompt_Uninstall", resourceCulture);
        }
    }
    
    /// <summary>
    /// Nothing here enumerates the resource table, so each new key needs its own getter of this
    /// same shape before code can read it.
    /// </summary>
    internal static string Prompt_UninstallErrorLog {
        get {
            return ResourceManager.GetString("Prompt_UninstallErrorLog", resourceCulture);
        }
    }
}
}
