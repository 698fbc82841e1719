/*
 * Registers a WCF logging behavior extension in the .NET machine.config file, switches it on under
 * commonBehaviors/serviceBehaviors, and removes both entries again on uninstall. Install and
 * Uninstall first read IsInstalled, which loads the file on its own. They then load it again, edit
 * the XML and save it to the same path. The installed state depends only on whether some
 * behaviorExtensions add element has a type attribute containing the public key token. The GAC
 * check is separate and looks only at the assembly name.
 */
namespace Zennotec.Projects.Lumberjack2.Client.Configuration
{
    using System;
    using System.ComponentModel.Composition;
    using System.Globalization;
    using System.Linq;
    using System.Xml.Linq;

    using GalaSoft.MvvmLight.Messaging;

    using Zennotec.Projects.Lumberjack2.Client.Extensions;

    /// <summary>
    /// A single shared instance is exported through MEF.
    /// </summary>
    [Export(typeof(IWcfBehaviorInstaller))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    internal class WcfBehaviorInstaller : IWcfBehaviorInstaller
    {
        /// <summary>
        /// The path points at the 64-bit .NET 4 framework configuration; %windir% is expanded on
        /// every use by EffectiveConfigurationFileName.
        /// </summary>
        private const string ConfigurationFile = @"%windir%\Microsoft.NET\Framework64\v4.0.30319\Config\machine.config";

        /// <summary>
        /// IsInstalled and Uninstall find the entry by this token alone, so changing it hides
        /// entries written with the old value.
        /// </summary>
        private const string WcfExtensionPublicKey = "3504ffc7d5d3224f";

        private const string BehaviorElementClassName = "Zennotec.Projects.Lumberjack2.Wcf.WcfLoggingBehaviorElement";

        private const string BehaviorAssemblyName = "Zennotec.Projects.Lumberjack2.Wcf";
        private const string BehaviorAssemblyVersion = "0.1.0.0";

        public bool IsAssemblyRegisteredInGAC()
        {
            // Only the bare assembly name is passed, with no version or token.
            return GacUtil.IsAssemblyInGAC(BehaviorAssemblyName);
        }

        public void Install()
        {
            if (this.IsInstalled)
            {
                return;
            }

            var document = XDocument.Load(this.EffectiveConfigurationFileName);
            var behaviorExtensionsRoot = this.GetBehaviorExtensionsRoot(document);

            var typeName = string.Format(CultureInfo.InvariantCulture, "{0}, {1}, Version={2}, Culture=neutral, PublicKeyToken={3}",
                BehaviorElementClassName, BehaviorAssemblyName, BehaviorAssemblyVersion, WcfExtensionPublicKey);
            behaviorExtensionsRoot.Add(
                new XElement("add",
                    new XAttribute("name", "WcfLoggingBehavior"),
                    new XAttribute("type", typeName)));

            // The element name must equal the name attribute registered above, because WCF
            // resolves behavior elements by their registered extension name.
            this.GetCommonServiceBehaviorsRoot(document).Add(new XElement("WcfLoggingBehavior"));

            document.Save(this.EffectiveConfigurationFileName);
        }

        public void Uninstall()
        {
            if (!this.IsInstalled)
            {
                return;
            }

            var document = XDocument.Load(this.EffectiveConfigurationFileName);

            var behaviorExtensionsRoot = this.GetBehaviorExtensionsRoot(document);
            var publicKeyTokenPart = "PublicKeyToken=" + WcfExtensionPublicKey;
            // SingleOrDefault throws if more than one add element matches, and an add element
            // without a type attribute makes Value throw.
            var wcfElement = behaviorExtensionsRoot.Elements("add").SingleOrDefault(e => e.Attribute("type").Value.Contains(publicKeyTokenPart));
            wcfElement?.Remove();

            var commonBehaviorsRoot = this.GetCommonServiceBehaviorsRoot(document);
            var loggingBehaviorElement = commonBehaviorsRoot.Elements().SingleOrDefault(e => e.Name.LocalName == "WcfLoggingBehavior");
            // When the commonBehaviors levels were missing, GetCommonServiceBehaviorsRoot has just
            // created them empty, and they are saved as they are.
            loggingBehaviorElement?.Remove();

            document.Save(this.EffectiveConfigurationFileName);
        }

        public bool IsInstalled
        {
            get
            {
                // The file is read on every access, so each Install or Uninstall call reads it
                // twice.
                var document = XDocument.Load(this.EffectiveConfigurationFileName);
                var behaviorExtensionsRoot = this.GetBehaviorExtensionsRoot(document);
                var publicKeyTokenPart = "PublicKeyToken=" + WcfExtensionPublicKey;
                return behaviorExtensionsRoot.Elements("add").Any(e => e.Attribute("type").Value.Contains(publicKeyTokenPart));
            }
        }

        /// <summary>
        /// For example, with %windir% set to C:\Windows this gives
        /// C:\Windows\Microsoft.NET\Framework64\...; the Replace changes nothing where the
        /// separator is already a backslash.
        /// </summary>
        private string EffectiveConfigurationFileName =>
            Environment.ExpandEnvironmentVariables(ConfigurationFile).Replace('\\', System.IO.Path.DirectorySeparatorChar);

        private XElement GetBehaviorExtensionsRoot(XDocument document)
        {
            // Unlike the commonBehaviors path, no level is created here, so a missing extensions
            // or behaviorExtensions element makes this throw NullReferenceException.
            return document.Root.Element("system.serviceModel").Element("extensions").Element("behaviorExtensions");
        }

        private XElement GetCommonServiceBehaviorsRoot(XDocument document)
        {
            // A stock file has no commonBehaviors section, so the missing levels are added.
            return GetOrAddElement(GetOrAddElement(document.Root.Element("system.serviceModel"), "commonBehaviors"), "serviceBehaviors");
        }

        /// <summary>
        /// Returns the first child with this name, or appends a new empty child at the end of
        /// parent and returns it.
        /// </summary>
        private static XElement GetOrAddElement(XElement parent, string name)
        {
            var element = parent.Element(name);
            if (element == null)
            {
                element = new XElement(name);
                parent.Add(element);
            }

            return element;
        }
    }
}
