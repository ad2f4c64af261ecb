/*
 * A Windows service that finds handler classes by reflection and hosts each one as a web-HTTP
 * endpoint on localhost. It looks for types in the DownloadAgentHandler namespace of the running
 * assembly. Settings are loaded in the constructor, with defaults used if loading throws. OnStart
 * calls each handler's static DownloadAgentStartup hook, then builds a WebServiceHost for every
 * handler exposing DownloadAgentBaseAddress, then opens the hosts. OnStop closes the hosts and
 * calls the DownloadAgentShutdown hooks; Dispose disposes the hosts.
 */
using Generics;
using System;
using System.Collections;
using System.Linq;
using System.ServiceModel.Web;
using System.ServiceProcess;

namespace DownloadAgent
{
    public class DrataTecService : ServiceBase
    {
        ArrayList hosts = null;
        Type[] plugins;
        DrataTecServiceSettings settings;
        private System.ComponentModel.IContainer components;
        /// <summary>
        /// Matches the namespace by ordinal comparison, so the match is case-sensitive and types in
        /// nested namespaces are excluded. Any exception from GetTypes gives null.
        /// </summary>
        Type[] GetTypesInNamespace(System.Reflection.Assembly assembly, string nameSpace)
        {
            try
            {
                var types = assembly.GetTypes();
                return types.Where(t => string.Equals(t.Namespace, nameSpace, StringComparison.Ordinal)).ToArray();
            }
            catch
            {
                return null;
            }
        }
        public DrataTecService()
        {
            InitializeComponent();
            try
            {
                hosts = new ArrayList();
                settings = GenericsSettingsIO<DrataTecServiceSettings, DrataTecServiceSettingsFileInfo>.LoadSettings();
            }
            catch (Exception)
            {
                settings = DrataTecServiceSettings.GetDefaultSettings();
            }
        }

        protected override void OnStart(string[] args)
        {
            try
            {
                // The port comes from settings. One builder is reused, and only its path is
                // changed for each handler.
                var uri_builder = new UriBuilder("http", "localhost", settings.Port);
                plugins = GetTypesInNamespace(System.Reflection.Assembly.GetExecutingAssembly(), "DownloadAgentHandler");
                // Startup hooks for every handler type run before any host is created or opened.
                foreach (var pclass in plugins)
                {
                    var method_info = pclass.GetMethod("DownloadAgentStartup", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
                    if (method_info != null)
                    {
                        method_info.Invoke(null, null);
                    }
                }
                foreach (var pclass in plugins)
                {
                    var method_info = pclass.GetMethod("DownloadAgentBaseAddress", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
                    if (method_info != null)
                    {
                        uri_builder.Path = "DownloadAgent/" + method_info.Invoke(null, null);
                        // The handler type itself is the service implementation the host exposes.
                        hosts.Add(new WebServiceHost(pclass, uri_builder.Uri));
                    }
                }
                // Hosts open only after all of them are built, so a failure while building leaves
                // none open.
                foreach (WebServiceHost host in hosts)
                {
                    host.Open();
                }
            }
            catch (Exception ex)
            {
                // Logs the error, runs OnStop to close whatever was opened and call the shutdown
                // hooks, then rethrows so the start is reported as failed.
                Logger.WriteError(ex.ToString());
                OnStop();
                throw;
            }
        }

        protected override void OnStop()
        {
            try
            {
                foreach (WebServiceHost host in hosts)
                {
                    host.Close();
                }
                // Shutdown hooks run after every host is closed. Any exception here ends the
                // cleanup silently.
                foreach (var pclass in plugins)
                {
                    var method_info = pclass.GetMethod("DownloadAgentShutdown", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
                    if (method_info != null)
                    {
                        method_info.Invoke(null, null);
                    }
                }
            }
            catch (Exception)
            {
            }

        }

        protected override void Dispose(bool disposing)
        {

            if (disposing && components != null)
            {
                components.Dispose();
            }
            // Hosts closed in OnStop are also disposed here.
            if (disposing && hosts != null)
            {
                foreach (var host in hosts)
                {
                    if (host != null)
                    {
                        (host as IDisposable).Dispose();
                    }
                }
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.ServiceName = "DrataTecService";
        }
    }
}
