using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Windows;
using System.Windows.Controls;

namespace GovPortalsApp
{
    /// <summary>
    /// Главное окно: диагностика и ремонт ГосСУОК, сертификаты, курсы НБРБ, проверка УНП и установка компонентов.
    /// </summary>
    public class MainWindow : Window
    {
        private TextBlock ratesText = new TextBlock();
        private TextBlock diagText = new TextBlock();
        private ListBox certList = new ListBox();
        private TextBox unpBox = new TextBox();
        private TextBlock unpText = new TextBlock();
        private ProgressBar progress = new ProgressBar();
        private TextBlock statusText = new TextBlock();

        public MainWindow()
        {
            Title = "Buhly 2.0 – Защищенный Шлюз ГосСУОК";
            Width = 760;
            Height = 720;

            StackPanel root = new StackPanel { Margin = new Thickness(12) };
            root.Children.Add(ratesText);

            root.Children.Add(MakeHeader("Диагностика"));
            root.Children.Add(diagText);
            WrapPanel actions = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
            actions.Children.Add(MakeButton("Проверить снова", delegate { RunDiagnosis(); }));
            actions.Children.Add(MakeButton("Исправить всё", delegate { RunAndDiagnose(SystemDiagnoser.RepairAll, "Исправление..."); }));
            actions.Children.Add(MakeButton("Режим IE в Edge для vat.gov.by", delegate { RunAndDiagnose(EdgeHelper.EnsureVatInEdgeIEMode, "Настройка Edge..."); }));
            root.Children.Add(actions);

            root.Children.Add(MakeHeader("Сертификаты ГосСУОК"));
            certList.Height = 140;
            root.Children.Add(certList);

            root.Children.Add(MakeHeader("Проверка УНП (ГРП МНС)"));
            StackPanel unpRow = new StackPanel { Orientation = Orientation.Horizontal };
            unpBox.Width = 160;
            unpRow.Children.Add(unpBox);
            unpRow.Children.Add(MakeButton("Проверить", delegate { LookupUnp(); }));
            root.Children.Add(unpRow);
            root.Children.Add(unpText);

            root.Children.Add(MakeHeader("Установка компонентов"));
            WrapPanel installs = new WrapPanel();
            installs.Children.Add(MakeButton("Установить ГосСУОК", delegate { ComponentInstaller.DownloadAndInstallGossuok(OnProgress, OnCompleted); }));
            installs.Children.Add(MakeButton("Установить AvTunProxy", delegate { ComponentInstaller.DownloadAndInstallAvTunProxy(OnProgress, OnCompleted); }));
            installs.Children.Add(MakeButton("Установить клиент НЦЭС", delegate { InstallNTClient(); }));
            root.Children.Add(installs);
            progress.Height = 14;
            progress.Margin = new Thickness(0, 6, 0, 4);
            root.Children.Add(progress);
            root.Children.Add(statusText);

            Content = new ScrollViewer { Content = root };

            NbrbRatesHelper.FetchRatesAsync(delegate(string line)
            {
                Dispatcher.BeginInvoke(new Action(delegate { ratesText.Text = line; }));
            });
            RunDiagnosis();
        }

        private TextBlock MakeHeader(string text)
        {
            return new TextBlock { Text = text, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 10, 0, 4) };
        }

        private Button MakeButton(string text, RoutedEventHandler onClick)
        {
            Button b = new Button { Content = text, Padding = new Thickness(8, 3, 8, 3), Margin = new Thickness(0, 0, 6, 6) };
            b.Click += onClick;
            return b;
        }

        private void RunAndDiagnose(Action action, string busyText)
        {
            statusText.Text = busyText;
            ThreadPool.QueueUserWorkItem(delegate
            {
                action();
                Dispatcher.BeginInvoke(new Action(delegate { statusText.Text = "Готово ✓"; RunDiagnosis(); }));
            });
        }

        private void RunDiagnosis()
        {
            diagText.Text = "Проверка...";
            ThreadPool.QueueUserWorkItem(delegate
            {
                string hostsDetails;
                string timeDetails;
                SystemDiagnoser.CheckHostsFile(out hostsDetails);
                SystemDiagnoser.CheckTimeSync(out timeDetails);
                string report = "Клиент НЦЭС: " + SystemDiagnoser.GetNTClientVersion() + "\n" +
                                "AvTunProxy: " + SystemDiagnoser.GetAvTunProxyVersion() + (SystemDiagnoser.IsAvTunProxyRunning() ? ", запущен ✓" : ", не запущен") + "\n" +
                                "Avest CSP: " + (SystemDiagnoser.IsAvestInstalled() ? "установлен ✓" : "не установлен") + "\n" +
                                "Порт 8084: " + (SystemDiagnoser.IsPort8084Healthy() ? "отвечает ✓" : "не отвечает") + "\n" +
                                "PAC-прокси: " + (SystemDiagnoser.IsPacEnabled() ? "включён ✓" : "выключен") + "\n" +
                                "Файл hosts: " + hostsDetails + "\n" +
                                "Системные часы: " + timeDetails + "\n" +
                                "Режим IE в Edge для vat.gov.by: " + (EdgeHelper.IsVatConfigured() ? "настроен ✓" : "не настроен");
                List<CertInfo> certs = CertRegistryManager.MergeAndGetAll(SystemDiagnoser.GetConnectedGovCertificates());
                Dispatcher.BeginInvoke(new Action(delegate
                {
                    diagText.Text = report;
                    certList.Items.Clear();
                    foreach (CertInfo c in certs)
                    {
                        certList.Items.Add(c.OrgName + " — " + c.PersonName + " — до " + c.ValidTo.ToString("dd.MM.yyyy") +
                                           " (осталось " + c.DaysRemaining + " дн.) — " + (c.IsCompany ? "организация" : "физлицо/ИП") +
                                           " — " + (c.IsPhysicallyConnected ? "подключён ✓" : "был подключён " + c.LastSeen));
                    }
                }));
            });
        }

        private void LookupUnp()
        {
            string input = unpBox.Text;
            unpText.Text = "Запрос к ГРП МНС...";
            ThreadPool.QueueUserWorkItem(delegate
            {
                UnpResult r = UnpChecker.Lookup(input);
                string text = r.ErrorMessage;
                if (r.Success)
                {
                    string[] labels = new string[] { "УНП", "Полное наименование", "Краткое наименование", "Адрес", "Дата регистрации", "Инспекция МНС", "Код состояния", "Состояние", "Дата ликвидации" };
                    string[] values = new string[] { r.Unp, r.FullName, r.ShortName, r.Address, r.RegDate, r.TaxOffice, r.StatusCode, r.StatusName, r.LiqDate };
                    List<string> lines = new List<string>();
                    for (int i = 0; i < labels.Length; i++)
                    {
                        if (!string.IsNullOrEmpty(values[i])) lines.Add(labels[i] + ": " + values[i]);
                    }
                    text = string.Join("\n", lines.ToArray());
                }
                Dispatcher.BeginInvoke(new Action(delegate { unpText.Text = text; }));
            });
        }

        private void InstallNTClient()
        {
            statusText.Text = "Поиск установщика клиента НЦЭС...";
            ThreadPool.QueueUserWorkItem(delegate
            {
                string path = ComponentInstaller.FindLocalNTClientInstaller();
                if (path == null)
                {
                    OnCompleted(false, "Установщик клиента НЦЭС (*NTClient*.exe или *КП*.exe) не найден в Загрузках, на Рабочем столе и в корне дисков.");
                    return;
                }
                try
                {
                    Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
                    OnCompleted(true, "Установщик клиента НЦЭС запущен: " + path);
                }
                catch (Exception ex)
                {
                    OnCompleted(false, "Не удалось запустить установщик: " + ex.Message);
                }
            });
        }

        private void OnProgress(string text, int percent)
        {
            Dispatcher.BeginInvoke(new Action(delegate { statusText.Text = text; progress.Value = percent; }));
        }

        private void OnCompleted(bool ok, string text)
        {
            Dispatcher.BeginInvoke(new Action(delegate
            {
                statusText.Text = text;
                progress.Value = ok ? 100 : 0;
                RunDiagnosis();
            }));
        }
    }
}
