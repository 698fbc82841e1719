/*
 * Runs the main window's jobs through MainViewModel commands, checking the repository, the view
 * model's properties and the Messenger events it sends. The first test shows that a new
 * ViewModelLocator hands out the factory's own instance, so all tests share one view model and one
 * store. Event lists come from the fixture's Listen and are unregistered once the commands have
 * run, so later tests do not keep filling old lists. The installation test points windir at a
 * temporary folder, so machine.config edits and the GAC lookup touch only that fake tree.
 */
namespace Zennotec.Projects.Lumberjack2.Client.Tests
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using System.Xml.Linq;

    using GalaSoft.MvvmLight.Messaging;

    using Xunit;

    using Zennotec.Projects.Lumberjack2.Client.Model;
    using Zennotec.Projects.Lumberjack2.Client.ViewModel;
    using Zennotec.Projects.Lumberjack2.Shared;

    /// <summary>
    /// The window's jobs, through the view model that ViewModelLocator.Main gives the window.
    /// </summary>
    [Collection("Client")]
    public class ViewModelTests
    {
        private readonly ClientFixture m_Client;

        private readonly MainViewModel m_Main;

        public ViewModelTests(ClientFixture client)
        {
            m_Client = client;
            // A new locator for each test still returns the one MainViewModel the factory holds,
            // as the first test checks.
            m_Main = new ViewModelLocator().Main;
        }

        [Fact]
        public void StartBindsTheWindowToTheFactorysMainViewModel()
        {
            Assert.Same(m_Client.Factory.GetInstance<MainViewModel>(), m_Main);
            // Placeholder entries lead both lists; they are the values that a reset selects,
            // meaning "no filter".
            Assert.Equal("N/A", m_Main.Criteria.MetadataKeys[0]);
            Assert.Equal("All", m_Main.Criteria.SourceItems[0]);
        }

        [Fact]
        public void ShowRendersTheSelectedMessageOrTheNoMessagePage()
        {
            string source = "show-" + Guid.NewGuid();
            // Capture returns the stored copies, and this one has an empty response, so its page
            // must show the Empty marker.
            Message message = m_Client.Capture(source, ClientFixture.Package(source, "http://shop/find", "<FindItems><Text>needle</Text></FindItems>", string.Empty,
                new Dictionary<string, string> { ["Http.Request.Verb"] = "POST", [MetadataKeys.HttpResponseCode] = "200", ["Tenant"] = "alpha" }))[0];
            // The listener is registered before the commands run so it records both pages.
            List<MessageContentsUpdatedEvent> shown = ClientFixture.Listen<MessageContentsUpdatedEvent>();
            try
            {
                // Selecting a message renders its page, then selecting null renders the page for
                // no selection; each sends one event.
                m_Main.SelectedItemChangedCommand.Execute(message);
                m_Main.SelectedItemChangedCommand.Execute(null);
            }
            finally
            {
                Messenger.Default.Unregister(shown);
            }

            // The first page must show the URL, the formatted XML request, the empty response and
            // every metadata key and value, including the status code.
            Assert.Equal(2, shown.Count);
            string html = shown[0].MessageContents;
            Assert.Contains("http://shop/find", html);
            Assert.Contains(">FindItems</span>", html);
            Assert.Contains("<i>Empty</i>", html);
            Assert.Contains("Http.Request.Verb", html);
            Assert.Contains("POST", html);
            Assert.Contains(MetadataKeys.HttpResponseCode, html);
            Assert.Contains("Tenant", html);
            Assert.Contains("alpha", html);
            Assert.Contains("No message selected", shown[1].MessageContents);
        }

        [Fact]
        public void SearchHonoursTheCriteriaAndResetPutsThemBack()
        {
            string source = "search-" + Guid.NewGuid();
            m_Client.Capture(
                source,
                ClientFixture.Package(source, "http://shop/Search/Find", "{\"Text\":\"NeedleRequest\"}", "{\"Found\":\"NeedleResponse\"}",
                    new Dictionary<string, string> { ["Tenant"] = "alpha-1" }),
                ClientFixture.Package(source, "http://shop/orders", string.Empty, string.Empty,
                    new Dictionary<string, string> { ["Tenant"] = "beta-2", [MetadataKeys.HttpResponseCode] = "500" }));
            List<MessageGridItemSelectingEvent> selecting = ClientFixture.Listen<MessageGridItemSelectingEvent>();

            // Every search resets the criteria first, so each filter is tested alone, and limits
            // Source to this test's messages, so other tests' data stays out.
            string[] Search(Action<SearchCriteria> criteria)
            {
                m_Main.ResetQueryCommand.Execute(null);
                m_Main.Criteria.Source = source;
                criteria(m_Main.Criteria);
                m_Main.SubmitQueryCommand.Execute(null);
                return m_Main.Results.Messages.Select(m => m.UrlOrAction).ToArray();
            }

            try
            {
                // With no filter both messages come back, the earlier-stored one first.
                Assert.Equal(new[] { "http://shop/Search/Find", "http://shop/orders" }, Search(c => { }));
                Assert.Equal(new[] { "http://shop/Search/Find" }, Search(c => c.Action = " search/find "));
                Assert.Equal(new[] { "http://shop/Search/Find" }, Search(c => c.Request = "needlerequest"));
                Assert.Equal(new[] { "http://shop/Search/Find" }, Search(c => c.Response = "NEEDLERESPONSE"));
                Assert.Equal(new[] { "http://shop/orders" }, Search(c => c.Status = "Error"));
                Assert.Equal(new[] { "http://shop/Search/Find" }, Search(c => c.Status = "Success"));
                // Metadata values match on a part of the value: "beta" finds "beta-2".
                Assert.Equal(new[] { "http://shop/orders" }, Search(c => { c.MetadataKey = "Tenant"; c.MetadataValue = "beta"; }));
                // Each of the seven searches above sends exactly one selecting event, for row 0.
                Assert.Equal(7, selecting.Count);
                Assert.All(selecting, e => Assert.Equal(0, e.Index));

                // A search that finds nothing sends no selecting event, so the count stays at
                // seven.
                Assert.Empty(Search(c => c.Action = "no such action"));
                Assert.Equal(7, selecting.Count);
            }
            finally
            {
                Messenger.Default.Unregister(selecting);
            }

            // Reset must restore empty text fields, "All" for status and source, and "N/A" for the
            // metadata key.
            m_Main.ResetQueryCommand.Execute(null);
            SearchCriteria reset = m_Main.Criteria;
            Assert.Equal(new[] { string.Empty, string.Empty, string.Empty, "All", "All", "N/A", string.Empty },
                new[] { reset.Action, reset.Request, reset.Response, reset.Status, reset.Source, reset.MetadataKey, reset.MetadataValue });
        }

        [Fact]
        public void ClearEmptiesTheStore()
        {
            string source = "clear-" + Guid.NewGuid();
            m_Client.Capture(source, ClientFixture.Package(source, "http://shop/clear", "{}", "{}"));

            // Clear empties the whole shared store, not just this test's source, and the count and
            // result list must follow.
            m_Main.ClearDatabaseCommand.Execute(null);

            Assert.Equal(0, m_Client.Repository.GetCount());
            Assert.Equal(0, m_Main.MessagesInStore);
            Assert.Empty(m_Main.Results.Messages);
        }

        [Fact]
        public void CollectTurnsStoringOnAndOffAndTheListsFollow()
        {
            string source = "collect-" + Guid.NewGuid();
            string key = "Collect." + Guid.NewGuid();
            // The store is shared, so counts are checked relative to what it held before this
            // test.
            int before = m_Main.MessagesInStore;

            // The command, not the listener property, is toggled here, so IsCollecting on the view
            // model must follow.
            m_Main.ToggleIsCollectingCommand.Execute(null);
            Assert.True(m_Main.IsCollecting);
            m_Client.Send(ClientFixture.Package(source, "http://shop/on", "{}", "{}", new Dictionary<string, string> { [key] = "1" }));
            // Waits until the stored message shows up in the view model's count, which is updated
            // without any query.
            ClientFixture.Wait(() => m_Main.MessagesInStore == before + 1);

            m_Main.ToggleIsCollectingCommand.Execute(null);
            Assert.False(m_Main.IsCollecting);
            // Sent after collecting is turned off; it must be read but not stored.
            m_Client.Send(ClientFixture.Package(source, "http://shop/off", "{}", "{}"));
            // Long enough for the listener to read the frame and the persister to store it.
            Thread.Sleep(3000);

            Assert.Equal("http://shop/on", Assert.Single(m_Client.WaitForStored(source, 1)).UrlOrAction);
            Assert.Equal(before + 1, m_Main.MessagesInStore);
            // The view model's count must match the repository's own count.
            Assert.Equal(m_Client.Repository.GetCount(), m_Main.MessagesInStore);
            // A newly stored message adds its source and metadata keys to the criteria lists, and
            // the placeholders stay first.
            Assert.Contains(source, m_Main.Criteria.SourceItems);
            Assert.Contains(key, m_Main.Criteria.MetadataKeys);
            Assert.Equal("N/A", m_Main.Criteria.MetadataKeys[0]);
            Assert.Equal("All", m_Main.Criteria.SourceItems[0]);
        }

        [Fact]
        public void AboutOpensTheDialog()
        {
            List<AboutDialogOpeningEvent> opening = ClientFixture.Listen<AboutDialogOpeningEvent>();
            // About only publishes an opening event; exactly one must arrive.
            m_Main.AboutCommand.Execute(null);
            Messenger.Default.Unregister(opening);

            Assert.Single(opening);
        }

        [Fact]
        public void HookInstallsAndUninstallsInMachineConfig()
        {
            string windir = Path.Combine(Path.GetTempPath(), "windir-" + Guid.NewGuid());
            // The installer is expected to edit this framework config under windir, so a minimal
            // copy is written into the fake tree.
            string config = Path.Combine(windir, "Microsoft.NET", "Framework64", "v4.0.30319", "Config", "machine.config");
            Directory.CreateDirectory(Path.GetDirectoryName(config));
            // A stock machine.config has no commonBehaviors section: installing adds it.
            File.WriteAllText(config, "<configuration><system.serviceModel><extensions><behaviorExtensions /></extensions></system.serviceModel></configuration>");
            string previous = Environment.GetEnvironmentVariable("windir");
            // Changed for the whole process; the finally block restores the old value and deletes
            // the temporary tree.
            Environment.SetEnvironmentVariable("windir", windir);
            try
            {
                var installer = m_Client.Factory.GetInstance<Configuration.IWcfBehaviorInstaller>();
                // The fresh config holds no behavior, so the view model must report it as not
                // installed.
                Assert.False(m_Main.InstallationStatus.IsInstalled);

                // Installing adds one behavior extension naming the hook's element type, and one
                // service behavior under commonBehaviors.
                m_Main.ToggleInstallationCommand.Execute(null);

                Assert.True(m_Main.InstallationStatus.IsInstalled);
                XElement serviceModel = XDocument.Load(config).Root.Element("system.serviceModel");
                XElement extension = Assert.Single(serviceModel.Element("extensions").Element("behaviorExtensions").Elements("add"));
                Assert.Equal("WcfLoggingBehavior", extension.Attribute("name").Value);
                // Only the start of the assembly-qualified type is checked; the fields after the
                // comma are left open.
                Assert.StartsWith("Zennotec.Projects.Lumberjack2.Wcf.WcfLoggingBehaviorElement, Zennotec.Projects.Lumberjack2.Wcf,", extension.Attribute("type").Value);
                Assert.Single(serviceModel.Element("commonBehaviors").Element("serviceBehaviors").Elements("WcfLoggingBehavior"));

                // Toggling again removes both entries but keeps their parent elements, which are
                // left empty.
                m_Main.ToggleInstallationCommand.Execute(null);

                Assert.False(m_Main.InstallationStatus.IsInstalled);
                serviceModel = XDocument.Load(config).Root.Element("system.serviceModel");
                Assert.Empty(serviceModel.Element("extensions").Element("behaviorExtensions").Elements());
                Assert.Empty(serviceModel.Element("commonBehaviors").Element("serviceBehaviors").Elements());

                // The GAC check answers true only for the hook's own assembly name.
                string gac = Path.Combine(windir, "Microsoft.NET", "assembly", "GAC_MSIL");
                // A decoy assembly in GAC_MSIL, so a lookup that matched any assembly would
                // wrongly answer true here.
                Directory.CreateDirectory(Path.Combine(gac, "Other.Assembly", "v4.0_1.0.0.0__0123456789abcdef"));
                File.WriteAllText(Path.Combine(gac, "Other.Assembly", "v4.0_1.0.0.0__0123456789abcdef", "Other.Assembly.dll"), string.Empty);
                Assert.False(installer.IsAssemblyRegisteredInGAC());
                // The folder layout follows GacUtil's Name\version folder\Name.dll search; an
                // empty file is enough, because only names are matched.
                string hook = Path.Combine(gac, "Zennotec.Projects.Lumberjack2.Wcf", "v4.0_0.1.0.0__3504ffc7d5d3224f");
                Directory.CreateDirectory(hook);
                File.WriteAllText(Path.Combine(hook, "Zennotec.Projects.Lumberjack2.Wcf.dll"), string.Empty);
                Assert.True(installer.IsAssemblyRegisteredInGAC());
            }
            finally
            {
                Environment.SetEnvironmentVariable("windir", previous);
                Directory.Delete(windir, true);
            }
        }
    }
}
