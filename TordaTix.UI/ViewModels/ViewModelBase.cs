/*
 * Common base for view models, adding nothing beyond ObservableObject's property change
 * notification.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace TordaTix.UI.ViewModels;

public abstract class ViewModelBase : ObservableObject;
