/*
 * Declares a view-model type that has no members.
 */
namespace ProjectFlow.Agent.ViewModels;

public sealed class MainWindowViewModel
{
}
