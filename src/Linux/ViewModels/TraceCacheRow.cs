/*
 * Row of text that carries its own delete command for binding.
 */
using CommunityToolkit.Mvvm.Input;

namespace TERMinator.Linux.ViewModels;

public sealed record TraceCacheRow(string Text, IRelayCommand DeleteCommand);
