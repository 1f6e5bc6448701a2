// Namespaces that the program's files use without a using line of their own.
global using System.Diagnostics;
global using System.Globalization;
global using System.IO;
global using System.Windows;
global using System.Windows.Controls;
global using System.Windows.Interop;
global using System.Windows.Media;
global using System.Windows.Media.Imaging;
global using System.Windows.Threading;
global using Microsoft.Win32;
global using Garvedex.Core;
