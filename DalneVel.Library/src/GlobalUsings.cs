// The usings a MAUI project (UseMaui) gets implicitly; this library is built without the workload.
global using Microsoft.Maui;
global using Microsoft.Maui.ApplicationModel;
global using Microsoft.Maui.Controls;
global using Microsoft.Maui.Graphics;
global using Microsoft.Maui.Storage;
