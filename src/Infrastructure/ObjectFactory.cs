/*
 * Wraps a MEF CompositionContainer as a service locator. It composes parts from this assembly and
 * from any assemblies in an Extensions folder relative to the current directory. The most recently
 * constructed factory becomes the static Instance, and Instance creates one on first use if none
 * exists. Non-generic lookups return null when nothing matches, while the generic ones defer to
 * MEF's GetExportedValue rules for missing or multiple exports.
 */
namespace Zennotec.Projects.Lumberjack2.Client.Infrastructure
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.Composition.Hosting;
    using System.ComponentModel.Composition.Primitives;
    using System.IO;
    using System.Linq;

    class ObjectFactory : IObjectFactory
    {
        private readonly CompositionContainer m_Container;

        private bool m_IsDisposed;

        private static IObjectFactory s_Instance;

        public ObjectFactory()
        {
            // DirectoryCatalog fails on a missing folder, so the folder is created on first run.
            if (!Directory.Exists("Extensions"))
            {
                Directory.CreateDirectory("Extensions");
            }

            AggregateCatalog applicationCatalog = new AggregateCatalog(
              new AssemblyCatalog(this.GetType().Assembly),
              new DirectoryCatalog("Extensions"));


            m_Container = new CompositionContainer(applicationCatalog);
            // Each new factory replaces the static instance, so Instance returns the latest one
            // rather than the first.
            s_Instance = this;
        }

        public static IObjectFactory Instance
        {
            get
            {
                if (s_Instance == null)
                {
                    s_Instance = new ObjectFactory();
                }
                return s_Instance;
            }
        }

        #region IDisposable implementation.

        public void Dispose()
        {
            // The flag makes every Dispose call after the first do nothing.
            if (!m_IsDisposed)
            {
                m_Container.Dispose();
                m_IsDisposed = true;
            }
        }

        #endregion

        #region IServiceLocator implementation.

        public object GetInstance(Type serviceType)
        {
            // SingleOrDefault yields null when no export matches and throws when more than one
            // export matches the type.
            return m_Container.GetExports(serviceType, null, null).Select(e => e.Value).SingleOrDefault();
        }

        public object GetInstance(Type serviceType, string key)
        {
            return m_Container.GetExports(serviceType, null, key).Select(e => e.Value).SingleOrDefault();
        }

        public IEnumerable<object> GetAllInstances(Type serviceType)
        {
            return m_Container.GetExports(serviceType, null, null).Select(e => e.Value);
        }

        public TService GetInstance<TService>()
        {
            return m_Container.GetExportedValue<TService>();
        }

        public TService GetInstance<TService>(string key)
        {
            return m_Container.GetExportedValue<TService>(key);
        }

        public IEnumerable<TService> GetAllInstances<TService>()
        {
            return m_Container.GetExportedValues<TService>();
        }

        public object GetService(Type serviceType)
        {
            return m_Container.GetExports(serviceType, null, null).Select(e => e.Value).SingleOrDefault();
        }

        #endregion
    }
}
