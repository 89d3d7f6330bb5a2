/*
 * Runs WPF on its own STA thread inside the host process and shows plugin windows on it.
 * InitializeUiDispatcher must run first. It creates an Application whose message loop lives on the
 * new thread and blocks the caller until that loop starts. ShowWindow then moves window creation
 * onto that dispatcher. It passes arguments in through a public AddExternalProperties method and
 * reads a public Result field back afterwards, both found by reflection. ShutdownUiDispatcher
 * stops the loop and waits for the thread to end.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace Resto.Front.Api.ZatcaCashRegSA.PluginWindows
{
    public static class UIDispatcher
    {
        /// <summary>Инициализация WPF диспетчера</summary>
        public static void InitializeUiDispatcher()
        {
            // Only one Application can exist per AppDomain, so an existing one is reused and no
            // second thread is started.
            if (Application.Current != null)
            {
                return; // диспетчер уже инициализирован
            }

            using var uiThreadStartedSignal = new ManualResetEvent(false);

            Thread thread = new Thread(() =>
            {
                // OnExplicitShutdown keeps the loop alive after the last window closes, so later
                // ShowWindow calls still find a dispatcher.
                Application app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
                StartupEventHandler onStartup = null;
                // Startup is raised from inside Run, so when the caller resumes the dispatcher is
                // already processing messages.
                onStartup = (s, e) =>
                {
                    uiThreadStartedSignal.Set();
                    app.Startup -= onStartup;
                };
                app.Startup += onStartup;
                app.Run();
            });
            // WPF windows require an STA thread.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            // Blocks until the Startup handler sets the signal; the event is disposed only after
            // this returns.
            uiThreadStartedSignal.WaitOne();
        }

        /// <summary>Shutdown WPF диспетчера, закрытие потока</summary>
        public static void ShutdownUiDispatcher()
        {
            // Requires a prior InitializeUiDispatcher; Join then waits until the UI thread has
            // left Run.
            Application.Current.Dispatcher.InvokeShutdown();
            Application.Current.Dispatcher.Thread.Join();
        }


        /// <summary> Shows window</summary>
        /// <typeparam name="TWindow">Type of window</typeparam>
        /// <typeparam name="TRequest">Type of arguments for preparing data</typeparam>
        /// <typeparam name="TResult">Type fo result from window</typeparam>
        /// <param name="args">Window properties</param>
        /// <returns>Window result data</returns>
        public static TResult ShowWindow<TWindow, TRequest, TResult>(TRequest args)
            where TWindow : Window, new()
            where TRequest : class
            where TResult : class
        {
            var source = new CancellationTokenSource();
            TWindow wind = null;
            TResult result = null;
            PluginContext.Log.Info("ShowWindow.TWindow :: External screen opened.");

            // A pool thread calls Invoke synchronously on the UI thread, so task.Wait blocks the
            // caller for the whole modal dialog. If no Application exists, nothing runs and null
            // is returned.
            Task task = new Task(() =>
            {
                Application.Current?.Dispatcher?.Invoke(() =>
                {
                    try
                    {
                        wind = new TWindow();
                        // Looked up by name only; the window's public method receives args as its
                        // single argument.
                        var addExternalProperties = typeof(TWindow).GetMethod("AddExternalProperties");
                        if (addExternalProperties != null)
                        {
                            if (args != null)
                            {
                                addExternalProperties.Invoke(wind, new object[] { args });
                            }
                            else
                            {
                                PluginContext.Log.Warn($"ShowWindow.TWindow :: AddExternalProperties TRequest args is null.");
                            }
                        }
                        else
                        {
                            PluginContext.Log.Warn($"ShowWindow.TWindow :: Doesn't have AddExternalProperties method.");
                        }

                        // ShowDialog returns only after the window closes, so Result is read after
                        // the user has finished.
                        wind.ShowDialog();

                        // GetField finds a public field named Result; a property of that name is
                        // not found.
                        var resultField = wind?.GetType()?.GetField("Result");
                        if (resultField != null)
                        {
                            result = (TResult)resultField.GetValue(wind);
                            if (result == null)
                            {
                                PluginContext.Log.Warn($"ShowWindow.TWindow :: Result TResult  is null.");
                            }
                        }
                        else
                        {
                            PluginContext.Log.Warn($"ShowWindow.TWindow :: Doesn't have Result property.");
                        }

                        source.Cancel();
                    }
                    catch (Exception e)
                    {
                        // Any failure, including a Result of the wrong type in the cast above, is
                        // logged and leaves result null.
                        PluginContext.Log.Error($"ShowWindow.TWindow ::" + e.Message, e);
                    }
                });
            });
            task.Start();
            task.Wait();
            PluginContext.Log.Info("ShowWindow.TWindow :: External screen closed.");
            return result;
        }
    }
}
