/*
 * Immutable data for one result cell: its text, the Action to invoke, whether it is the primary
 * action, and an optional GameActions shortcut, where null means no shortcut.
 */
using System;
using Input;

public class ResultCellData
{
    private Action action;
    private string text;
    private readonly GameActions? shortcut;
    private readonly bool isPrimaryAction;
    public Action Action { get { return action; } }
    public string Text { get { return text; } }
    public bool IsPrimaryAction { get { return isPrimaryAction; } }
    public GameActions? Shortcut { get { return shortcut; } }

    public ResultCellData(
        string text,
        Action action,
        bool isPrimaryAction = false,
        GameActions? shortcut = null)
    {
        this.text = text;
        this.action = action;
        this.isPrimaryAction = isPrimaryAction;
        this.shortcut = shortcut;
    }
}
