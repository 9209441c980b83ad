/*
 * Declares an enum of five draw states: None, Unknown, Open, Closed and Moving.
 */
using System.Windows;

namespace MivoNia.Wpf.Controls;

public enum SwitchDrawState { None, Unknown, Open, Closed, Moving }
