/*
 * Builds the view for a screen registration. It resolves the first registered surface type name,
 * creates an instance through the view activator, and requires that the instance's runtime type
 * name equals the registered name. It returns the registered name, the resolved type name, the
 * actual type name and the view.
 */
using System;
using System.Linq;
using ProgressBoard.Application.Shell;
using System.Windows;

namespace ProgressBoard.Application.Kaishitsu;

public sealed record ReleaseScreenViewActivation(
    string RegistrySurfaceType,
    string ResolvedViewType,
    string ActualInstanceType,
    FrameworkElement View);

/// <summary>Activates visuals through the registry-owned surface, not by route type inference.</summary>
public sealed class ReleaseScreenRouteFactory
{
    public ReleaseScreenViewActivation Create(ScreenRegistration registration)
    {
        // Only the first surface type is used. An empty list throws.
        var registeredType = registration.SurfaceTypes.FirstOrDefault()
            ?? throw new InvalidOperationException("RELEASE_SCREEN_SURFACE_MISSING");
        var type = ResolveType(registeredType)
            ?? throw new InvalidOperationException("RELEASE_SCREEN_SURFACE_TYPE_MISSING:" + registeredType);
        // A null result or one that is not a FrameworkElement throws.
        if (ReleaseScreenViewActivator.Create(type) is not FrameworkElement view)
            throw new InvalidOperationException("RELEASE_SCREEN_SURFACE_NOT_VISUAL:" + registeredType);
        var actualType = view.GetType().FullName ?? view.GetType().Name;
        // The comparison is ordinal, so if the activator returns a derived type, the registration
        // mismatch is raised.
        if (!string.Equals(registeredType, actualType, StringComparison.Ordinal))
            throw new InvalidOperationException("RELEASE_SCREEN_VIEW_REGISTRATION_MISMATCH:" + registration.ScreenId);
        return new(registration.SurfaceTypes.First(), type.FullName ?? type.Name, actualType, view);
    }

    private static Type? ResolveType(string fullName)
    {
        // Without an assembly-qualified name, Type.GetType searches only the calling assembly and
        // the core library.
        var direct = Type.GetType(fullName, throwOnError: false);
        if (direct is not null) return direct;
        foreach (var loaded in AppDomain.CurrentDomain.GetAssemblies())
            if (loaded.GetType(fullName, throwOnError: false) is { } loadedMatch) return loadedMatch;
        // As a last resort, three named assemblies are loaded in turn. A load or lookup failure is
        // swallowed and the next name is tried.
        foreach (var assemblyName in new[] { "ProgressBoard", "LandeRia.Wpf", "AltaRo.Wpf" })
        {
            try
            {
                var assemblyMatch = System.Reflection.Assembly.Load(assemblyName)
                    .GetType(fullName, throwOnError: false);
                if (assemblyMatch is not null) return assemblyMatch;
            }
            catch
            {
                // Try the next WPF assembly that owns the registered view type.
            }
        }
        // A null result makes Create throw with the unresolved name.
        return null;
    }
}
