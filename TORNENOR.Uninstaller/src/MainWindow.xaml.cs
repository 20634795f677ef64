/*
 * Runs an uninstall through UninstallLogic. On load it checks for an installation, detects
 * scenarios on a background thread and lists them. The remove button stops the manager, removes
 * the scenarios and then removes the app, while log messages stream into the text box. _removendo
 * blocks minimizing and closing while removal runs, _concluido turns the button into a finish
 * action, and _finalizando makes self-deletion be scheduled only once, whether the user closes the
 * window or clicks finish.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using TORNENOR.Uninstaller.Services;
using TORNENOR.Shared.Logging;

namespace TORNENOR.Uninstaller
{
    public partial class MainWindow : Window
    {
        private readonly UninstallLogic _logic = new UninstallLogic();
        private List<UninstallLogic.Cenario> _cenarios = new List<UninstallLogic.Cenario>();
        private bool _removendo = false;
        private bool _concluido = false;
        private bool _finalizando = false;

        public MainWindow()
        {
            InitializeComponent();

            // LogUser may be raised off the UI thread, so each message is queued to the dispatcher
            // before TxtLog is touched.
            _logic.LogUser += (s, msg) => {
                Dispatcher.BeginInvoke(new Action(() => {
                    TxtLog.AppendText(msg + Environment.NewLine);
                    ScrollLog.ScrollToEnd();
                }));
            };

            Loaded += MainWindow_Loaded;
        }

        private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            LblStatus.Text = "Analisando sistema...";

            // With no HWID found, detection is skipped and _cenarios stays empty, so a later
            // removal skips phase 1 and removes only the app.
            if (!_logic.LocalizouHwid())
            {
                LblResumo.Text = "Nenhuma instalação TORNENOR detectada nesta máquina.";
                LblStatus.Text = "Pronto.";
                BtnRemover.Content = "DESINSTALAR APP";
                BtnRemover.IsEnabled = true;
                return;
            }

            _cenarios = await Task.Run(() => _logic.DetectarCenarios());

            if (_cenarios.Count == 0)
            {
                LblResumo.Text = "Nenhum cenário instalado a liberar.\nO aplicativo será removido.";
                LstCenarios.ItemsSource = null;
            }
            else
            {
                LblResumo.Text = $"{_cenarios.Count} cenário(s) instalado(s) — serão liberados e removidos:";
                // Each entry shows Icao, or IdPasta when Icao is null or empty.
                LstCenarios.ItemsSource = _cenarios.Select(c =>
                    string.IsNullOrEmpty(c.Icao) ? "✈  " + c.IdPasta : "✈  " + c.Icao).ToList();
            }

            LblStatus.Text = "Pronto.";
            BtnRemover.IsEnabled = true;
        }

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove can throw when the mouse button is no longer pressed, so exceptions are
            // swallowed.
            if (e.ClickCount == 1) { try { DragMove(); } catch { } }
        }

        private void BtnMinimize_Click(object sender, RoutedEventArgs e)
        {
            if (_removendo) return;
            WindowState = WindowState.Minimized;
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            if (_removendo) return;
            Close();
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // Closing is cancelled outright during removal, covering Alt+F4 as well as the
            // disabled close button.
            if (_removendo) { e.Cancel = true; return; }

            // Remocao concluida e janela fechada: agenda autoexclusao e encerra.
            if (_concluido && !_finalizando)
            {
                _finalizando = true;
                _logic.AgendarAutoExclusao();
            }
            base.OnClosing(e);
        }

        private async void BtnRemover_Click(object sender, RoutedEventArgs e)
        {
            if (_concluido)
            {
                FinalizarEFechar();
                return;
            }

            // --- Remoção em andamento ---
            _removendo = true;
            BtnRemover.IsEnabled = false;
            BtnRemover.Content = "REMOVENDO...";
            BtnClose.IsEnabled = false;
            BtnMinimize.IsEnabled = false;
            LblStatus.Text = "Desinstalação em andamento. Aguarde...";

            // Encerra o Gerenciador Universal.
            await Task.Run(() => _logic.EncerrarGerenciador());

            // Fase 1: remove cenários.
            try
            {
                // A scenario failure is only logged, so RemoverApp still runs afterwards.
                if (_cenarios.Count > 0)
                    await _logic.RemoverCenariosAsync(_cenarios);
            }
            catch (Exception ex)
            {
                SystemLog.Log("[UNINSTALL] Falha removendo cenários: " + ex.GetType().Name + ": " + ex.Message);
            }

            // Fase 2: remove o aplicativo.
            await _logic.RemoverApp();

            // Clearing _removendo lets the window close again, and _concluido redirects the next
            // button click to FinalizarEFechar; BtnMinimize stays disabled.
            _removendo = false;
            _concluido = true;

            // Nao fecha automaticamente: aguarda o usuario concluir.
            BtnRemover.Content = "CONCLUIR";
            BtnRemover.IsEnabled = true;
            BtnClose.IsEnabled = true;
            LblStatus.Text = "Concluído. Clique em CONCLUIR para finalizar.";
        }

        private void FinalizarEFechar()
        {
            // Shares _finalizando with OnClosing so AgendarAutoExclusao is called at most once,
            // before the process exits with code 0.
            if (_finalizando) return;
            _finalizando = true;
            _logic.AgendarAutoExclusao();
            Environment.Exit(0);            // encerra este Uninstaller na hora
        }
    }
}
