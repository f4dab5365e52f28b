/*
 * Declares a ReactiveUI view model with no members of its own.
 */
using ReactiveUI;

public sealed class ActivationViewModel : ReactiveObject
{
}
