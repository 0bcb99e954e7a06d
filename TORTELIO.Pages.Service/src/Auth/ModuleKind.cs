/*
 * Names the two modules that IModuleAccessService.HasAccessAsync checks against.
 */
namespace TORTELIO.Pages.Service.Auth;

public enum ModuleKind
{
    Pages = 0,
    Forms = 1
}
