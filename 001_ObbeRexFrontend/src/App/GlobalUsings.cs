// WPF and the frontend's own namespaces, which several pages use without a using of their own.
// System.IO stays per file: a global one makes Path ambiguous where System.Windows.Shapes is used.
global using System.Windows;
global using System.Windows.Controls;
global using System.Windows.Media;
global using ObbeRex.Frontend.App;
global using ObbeRex.Frontend.Common;
