// Several WPF files name ServiceLib types and the program's own helpers (WindowsUtils, Global)
// without a using of their own. ServiceLib's root namespace is left out on purpose: its Global would
// make the unqualified Global of LocalProxyView ambiguous with v2rayN.Common.Global.
global using ServiceLib.Base;
global using ServiceLib.Common;
global using ServiceLib.Enums;
global using ServiceLib.Events;
global using ServiceLib.Handler;
global using ServiceLib.Manager;
global using ServiceLib.Models;
global using ServiceLib.Models.Configs;
global using ServiceLib.Models.Dto;
global using ServiceLib.Models.Entities;
global using ServiceLib.Resx;
global using ServiceLib.Services;
global using ServiceLib.ViewModels;
global using v2rayN.Common;
