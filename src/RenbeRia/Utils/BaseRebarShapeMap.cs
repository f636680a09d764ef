namespace RenbeRia.Utils;

using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows.Input;
using System.Xml.Linq;
using Enums;
using ModPlusAPI;
using ModPlusAPI.Mvvm;
using ModPlusAPI.Windows;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Models.RebarShapeMap;
using Services;

/// <summary>
/// Base rebar shape map
/// </summary>
public abstract class BaseRebarShapeMap : ObservableObject
{
    private const string FileName = "RebarShapeMap.xml";
    private readonly string _directory;

    private readonly RebarShapeSearchService _rebarShapeSearchService;

    /// <summary>
    /// Initializes a new instance of the <see cref="BaseRebarShapeMap"/> class.
    /// </summary>
    /// <param name="directory">Target directory (name)</param>
    /// <param name="doc">Revit document</param>
    protected BaseRebarShapeMap(string directory, Document doc)
    {
        _directory = directory;
        _rebarShapeSearchService = new RebarShapeSearchService(doc);
    }

    /// <summary>
    /// Reset current map to auto values
    /// </summary>
    public ICommand ResetToAutoValuesCommand
    {
        get { return new RelayCommand(ResetToAutoValues); }
    }

    /// <summary>
    /// On closing command
    /// </summary>
    public ICommand OnClosingCommand
    {
        get { return new RelayCommand(Save); }
    }

    /// <summary>
    /// Full rebar shapes (first of them is empty)
    /// </summary>
    /// <param name="rebarNamedShape">Rebar named shape</param>
    protected List<RebarShapeHolder> GetRebarShapeHolders(RebarNamedShape rebarNamedShape)
    {
        // Index 0 is always a holder with a null shape, so the list is never empty. The First()
        // fallback in GetSavedRebarShapeHolder returns this empty entry.
        var rebarShapeHolders = new List<RebarShapeHolder>
        {
            new RebarShapeHolder(null)
        };
        rebarShapeHolders.AddRange(_rebarShapeSearchService.GetRebarShapes(rebarNamedShape)
            .Select(s => new RebarShapeHolder(s)));

        return rebarShapeHolders;
    }

    /// <summary>
    /// Get saved rebar shape. If not exist - return first
    /// </summary>
    /// <param name="rebarShapes">All rebar shapes</param>
    /// <param name="el">Xml element</param>
    protected RebarShapeHolder GetSavedRebarShapeHolder(IList<RebarShapeHolder> rebarShapes, XElement el)
    {
        // A missing element is matched as an empty name. If nothing matches, the first item is
        // used, and First() throws on an empty list.
        var savedHolder = rebarShapes.FirstOrDefault(s => s.Name == (el?.Value ?? string.Empty));
        if (savedHolder != null)
            return savedHolder;
        return rebarShapes.First();
    }

    /// <summary>
    /// Get saved rebar hook type. If not exist - return first
    /// </summary>
    /// <param name="rebarHookTypeHolders">Rebar hook type holders</param>
    /// <param name="el">Xml element</param>
    protected RebarHookTypeHolder GetSavedRebarHookTypeHolder(IList<RebarHookTypeHolder> rebarHookTypeHolders, XElement el)
    {
        var savedHolder = rebarHookTypeHolders.FirstOrDefault(h => h.Name == (el?.Value ?? string.Empty));
        if (savedHolder != null)
            return savedHolder;
        return rebarHookTypeHolders.First();
    }

    /// <summary>
    /// Refill hooks list
    /// </summary>
    /// <param name="newShape">Current holder</param>
    /// <param name="oldShape">Old holder</param>
    /// <param name="hooks">Collection for fill by hooks</param>
    /// <param name="setHookAction">Action for set current hook</param>
    /// <param name="getHooksFunc">Action for get hook types</param>
    /// <param name="rebarStyle">Rebar style - default value for new shape when shape is empty</param>
    protected void RefillHooks(
        RebarShapeHolder newShape,
        RebarShapeHolder oldShape,
        ObservableCollection<RebarHookTypeHolder> hooks,
        Action<RebarHookTypeHolder> setHookAction,
        Func<RebarStyle, IEnumerable<RebarHookType>> getHooksFunc,
        RebarStyle rebarStyle)
    {
        if (newShape?.RebarShape != null)
        {
            // if held styles are changed - refill combo box
            var shouldRefill = true;
            // Hooks are kept only when both shapes exist and share a rebar style. A null old shape
            // always leads to a refill.
            if (oldShape?.RebarShape != null)
                shouldRefill = newShape.RebarShape.RebarStyle != oldShape.RebarShape.RebarStyle;

            // An empty collection is filled even when the style is unchanged, so First() below has
            // something to return.
            if (shouldRefill || hooks.Count == 0)
            {
                // The entry at index 0 is kept. If the collection was empty, the first hook from
                // getHooksFunc becomes index 0 instead.
                ClearExceptFirst(hooks);
                foreach (var rebarHookType in getHooksFunc(newShape.RebarShape.RebarStyle))
                {
                    hooks.Add(new RebarHookTypeHolder(rebarHookType));
                }

                // The selection resets to the first entry after every refill, and First() throws
                // if the collection is still empty.
                setHookAction(hooks.First());
            }
        }
        else
        {
            // Without a shape there is no style to read, so the hooks come from the rebarStyle
            // argument.
            ClearExceptFirst(hooks);
            foreach (var rebarHookType in getHooksFunc(rebarStyle))
            {
                hooks.Add(new RebarHookTypeHolder(rebarHookType));
            }

            setHookAction(hooks.First());
        }
    }

    /// <summary>
    /// Save
    /// </summary>
    /// <param name="fillXElementAction">The action for fill the xml element. Take as argument target xml element, add to them all sub elements</param>
    protected void SaveAsXElement(Action<XElement> fillXElementAction)
    {
        // Any failure, including one thrown by fillXElementAction, is shown to the user and not
        // rethrown.
        try
        {
            var fileName = GetFileName();
            var xdoc = new XElement("RebarShapeMap");
            fillXElementAction.Invoke(xdoc);
            // FileMode.Create overwrites an existing file, and FileShare.Read still lets other
            // readers open it.
            using (var fs = new FileStream(fileName, FileMode.Create, FileAccess.Write, FileShare.Read))
            {
                xdoc.Save(fs);
            }
        }
        catch (Exception exception)
        {
            ExceptionBox.ShowInExceptionBox(exception);
        }
    }

    /// <summary>
    /// Load
    /// </summary>
    protected XElement LoadAsXElement()
    {
        var fileName = GetFileName();
        // Returns null when nothing has been saved yet. Parse and IO errors are not caught here
        // and reach the caller.
        if (!File.Exists(fileName))
            return null;
        using var fs = new FileStream(fileName, FileMode.Open, FileAccess.Read);
        return XElement.Load(fs);
    }

    private static void ClearExceptFirst(IList rebarHookTypeHolders)
    {
        // Removing from the end keeps the lower indices valid, and stopping at 1 keeps index 0.
        // Lists with zero or one item are left unchanged.
        for (int i = rebarHookTypeHolders.Count - 1; i >= 1; i--)
        {
            rebarHookTypeHolders.RemoveAt(i);
        }
    }

    private string GetFileName()
    {
        var directory = Path.Combine(ModPlusAPI.Constants.UserDataDirectory, _directory);
        // The folder is created even when only loading; the call does nothing if the folder
        // already exists.
        Directory.CreateDirectory(directory);
        return Path.Combine(directory, FileName);
    }

    /// <summary>
    /// Reset current map to auto values
    /// </summary>
    protected abstract void ResetToAutoValues();

    /// <summary>
    /// Save map
    /// </summary>
    protected abstract void Save();

    /// <summary>
    /// Load current
    /// </summary>
    protected abstract bool Load();
}
