/*
 * Immutable row pairing display text with a delete command, equal by value.
 */
using CommunityToolkit.Mvvm.Input;

namespace TERMinator.Windows.ViewModels;

public sealed record TraceCacheRow(string Text, IRelayCommand DeleteCommand);
