/*
 * A positional record holding one journal row: timestamp, display text, user, machine, action,
 * subject and detail.
 */
using System.Windows;
using System.Windows.Controls;
using CodeSafe.Core;

namespace CodeSafe.App;

public sealed record JournalRow(DateTimeOffset At, string When, string User, string Machine, string Action, string Subject, string Detail);
