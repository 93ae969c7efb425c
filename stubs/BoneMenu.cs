// Stand-in for BoneLib's BoneMenu: pages of elements that a host shows and presses, the open page and the open dialog.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BoneLib.BoneMenu;

public sealed class Page
{
    public static Page Root { get; set; }
    public Page Parent { get; }
    public string Name { get; set; }
    public List<FunctionElement> Elements { get; } = new();
    public Page(Page parent, string name, Color color) { Parent = parent; Name = name; }

    public Page CreatePage(string name, Color color)
    {
        var page = new Page(this, name, color);
        CreateFunction(name, color, () => Menu.OpenPage(page));
        return page;
    }

    public FunctionElement CreateFunction(string name, Color color, Action action)
    {
        var element = new FunctionElement(name, action);
        Elements.Add(element);
        return element;
    }

    public void RemoveAll() => Elements.Clear();
}

public sealed class FunctionElement
{
    private readonly Action _action;
    public string ElementName { get; set; }
    public FunctionElement(string name, Action action) { ElementName = name; _action = action; }
    public void Press() => _action();
}

public sealed record Dialog(string Title, string Message, Action Confirm, Action Cancel);

public static class Menu
{
    public static Page CurrentPage { get; private set; }
    public static Dialog Dialog { get; set; }
    public static event Action<Page> OnPageOpened;

    public static void OpenPage(Page page) { CurrentPage = page; OnPageOpened?.Invoke(page); }
    /// <summary>
    /// The icon argument is ignored here and the dialog is only stored for a host to print and
    /// answer, whereas BoneLib shows it in the game menu.
    /// </summary>
    public static void DisplayDialog(string title, string message, object icon, Action confirm, Action cancel) => Dialog = new(title, message, confirm, cancel);

    public static void Answer(bool confirm)
    {
        var dialog = Dialog;
        Dialog = null;
        (confirm ? dialog.Confirm : dialog.Cancel)?.Invoke();
    }
}
