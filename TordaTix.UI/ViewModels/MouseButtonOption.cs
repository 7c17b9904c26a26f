/*
 * Pairs a MouseButton value with the name shown for it.
 */
using TordaTix.Abstractions.Models;

namespace TordaTix.UI.ViewModels;

public sealed record MouseButtonOption(
    MouseButton Button,
    string DisplayName);
