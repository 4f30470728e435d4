/*
 * Shows the materials of a Revit document in a searchable list and edits the selected one. Listing
 * reads `_doc` directly through `MateriaisService`, and creating a material runs its own
 * transaction on the window's thread. Every other change is a request: the window fills fields on
 * the shared `_handler`, sets a completion callback, then calls `_externalEvent.Raise()`. Each
 * request overwrites whatever fields the previous one wrote. Callbacks come back through
 * `Dispatcher.Invoke`, so the list, status text and editor are only touched on the window's
 * thread. The `_atualizandoEditor` flag keeps programmatic editor updates from being sent back as
 * edits.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Autodesk.Revit.DB;
using Vellaren.Services.Materiais;
using Vellaren.Commands.Materiais;
using DbTransaction = Autodesk.Revit.DB.Transaction;

namespace Vellaren.Views.Materiais
{
    public partial class MateriaisWindow : Window
    {
        /// <summary>
        /// Document used directly for reads, for listing unused materials and for the creation
        /// transaction in `BtnNovo_Click`.
        /// </summary>
        private readonly Document _doc;
        /// <summary>
        /// Raised after `_handler` has been filled. The work and the callbacks run later, not
        /// inside the button handler.
        /// </summary>
        private readonly Autodesk.Revit.UI.ExternalEvent _externalEvent;
        /// <summary>
        /// Shared request object: `AcaoAtual` picks the operation, and the other fields and
        /// callbacks carry its inputs and result.
        /// </summary>
        private readonly MateriaisEventHandler _handler;

        /// <summary>
        /// Replaced as a whole by each `Recarregar`; `AplicarFiltro` wraps whatever collection is
        /// current at the time.
        /// </summary>
        private ObservableCollection<MaterialRow> _rows = new();
        /// <summary>
        /// Last row picked in the list. `SelectionChanged` leaves it unchanged when the list
        /// selection becomes null, so editor buttons still act on it.
        /// </summary>
        private MaterialRow? _selecionado;
        /// <summary>
        /// True while code writes into the editor controls, so `RgbChanged`,
        /// `SldTransp_ValueChanged` and `TxtNome_LostFocus` return early instead of raising Revit
        /// requests.
        /// </summary>
        private bool _atualizandoEditor;

        public MateriaisWindow(
            Document doc,
            Autodesk.Revit.UI.ExternalEvent externalEvent,
            MateriaisEventHandler handler)
        {
            _doc = doc;
            _externalEvent = externalEvent;
            _handler = handler;
            InitializeComponent();

            // Loading waits for `Loaded` so every named control exists before `Recarregar` writes
            // to them.
            Loaded += (_, _) => Recarregar();
        }

        // ─── Dados ────────────────────────────────────────────────────────

        private void Recarregar()
        {
            TxtStatus.Text = "Coletando materiais...";
            try
            {
                // If collecting throws, `_rows` and the list keep their previous contents and only
                // the status shows the error.
                var materiais = MateriaisService.Coletar(_doc);
                _rows = new ObservableCollection<MaterialRow>(
                    materiais.Select(m => new MaterialRow(m)));
                AplicarFiltro();
                TxtContador.Text = $"{_rows.Count} material(is)";
                TxtStatus.Text = $"{materiais.Count} material(is) carregado(s).";
            }
            catch (Exception ex)
            {
                TxtStatus.Text = $"Erro: {ex.Message}";
            }
        }

        /// <summary>
        /// Builds a fresh `CollectionViewSource` over `_rows` on every call, so filter handlers
        /// from earlier searches never pile up on one view.
        /// </summary>
        private void AplicarFiltro()
        {
            var view = new CollectionViewSource { Source = _rows };
            // Search is case-insensitive substring matching on name or class. For example, "conc"
            // keeps a row named "Concreto". An empty or all-space search attaches no filter and
            // shows every row.
            var busca = TxtBusca.Text.Trim().ToLower();
            if (!string.IsNullOrEmpty(busca))
            {
                view.Filter += (_, e) =>
                {
                    var row = (MaterialRow)e.Item;
                    e.Accepted = row.Nome.ToLower().Contains(busca) ||
                                 row.Classe.ToLower().Contains(busca);
                };
            }
            ListMateriais.ItemsSource = view.View;
            // The counter is found by enumerating the filtered view, so it reflects the rows
            // actually shown.
            TxtContador.Text = $"{view.View.Cast<object>().Count()} material(is)";
        }

        // ─── Eventos da lista ─────────────────────────────────────────────

        private void ListMateriais_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Ignores a cleared selection and other item types; the editor keeps showing the
            // previous row.
            if (ListMateriais.SelectedItem is not MaterialRow row)
                return;
            _selecionado = row;
            PreencherEditor(row);
        }

        /// <summary>
        /// Isolates `_selecionado`, which `SelectionChanged` has already set for the clicked row.
        /// </summary>
        private void ListMateriais_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (_selecionado == null) return;
            Isolar(_selecionado);
        }

        // ─── Editor ───────────────────────────────────────────────────────

        private void PreencherEditor(MaterialRow row)
        {
            // Raised before the controls are written and lowered after, so the `TextChanged` and
            // `ValueChanged` events these writes trigger do not send edits.
            _atualizandoEditor = true;
            TxtNome.Text = row.Nome;
            TxtClasse.Text = row.Classe;
            TxtR.Text = row.CorR.ToString();
            TxtG.Text = row.CorG.ToString();
            TxtB.Text = row.CorB.ToString();
            // Transparency is scaled by 100 for the slider, so 0.35 shows as 35. The label
            // truncates with an int cast, so 0.357 reads "35%".
            SldTransp.Value = row.Transparencia * 100;
            LblTransp.Text = $"{(int)(row.Transparencia * 100)}%";
            PreviewCor.Background = row.CorBrush;
            // Zero uses a "not used" message instead of a count.
            TxtUso.Text = row.UsoCount == 0
                ? "Não utilizado"
                : $"{row.UsoCount} elemento(s) no projeto";
            _atualizandoEditor = false;
        }

        // ─── Botões da toolbar ────────────────────────────────────────────

        private void TxtBusca_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            // Runs on every keystroke and rebuilds the whole view each time.
            AplicarFiltro();
        }

        private void BtnLimparBusca_Click(object sender, RoutedEventArgs e)
        {
            // Setting the text fires `TxtBusca_TextChanged`, which reapplies the now-empty filter
            // and shows all rows.
            TxtBusca.Text = "";
            TxtBusca.Focus();
        }

        private void BtnRecarregar_Click(object sender, RoutedEventArgs e) => Recarregar();

        /// <summary>
        /// Unlike the other edits, creation runs its own transaction directly instead of going
        /// through the external event.
        /// </summary>
        private void BtnNovo_Click(object sender, RoutedEventArgs e)
        {
            var nome = MostrarInputDialog("Novo Material", "Nome do material:", "Novo Material");
            // Cancelling the dialog returns null and an all-space name is rejected, so nothing is
            // created.
            if (string.IsNullOrWhiteSpace(nome)) return;

            try
            {
                using var t = new DbTransaction(_doc, "Criar material");
                t.Start();
                // If `Create` throws, `Commit` is skipped, the `using` disposes the transaction,
                // and the error appears in a message box.
                Material.Create(_doc, nome);
                t.Commit();
                Recarregar();
                TxtStatus.Text = $"Material '{nome}' criado.";
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Erro ao criar material:\n{ex.Message}", "Vellaren");
            }
        }

        private void BtnPurgar_Click(object sender, RoutedEventArgs e)
        {
            // The unused list is computed now, and its ids are captured below before the user
            // confirms; the handler receives exactly these ids.
            var naoUsados = MateriaisService.ListarNaoUtilizados(_doc);
            if (naoUsados.Count == 0)
            {
                TxtStatus.Text = "Nenhum material sem uso.";
                return;
            }

            var result = MessageBox.Show(
                $"Encontrados {naoUsados.Count} material(is) sem uso.\nExcluir todos?",
                "Purgar materiais",
                MessageBoxButton.YesNo, MessageBoxImage.Question);

            if (result != MessageBoxResult.Yes) return;

            // The fields must be written before `Raise`, because the handler reads them when it
            // runs.
            _handler.AcaoAtual = MateriaisEventHandler.Acao.PurgarNaoUtilizados;
            _handler.IdsParaPurgar = naoUsados.Select(m => m.Id).ToList();
            // After the purge the list is reloaded from the document, and the handler's message
            // replaces the status that `Recarregar` just wrote.
            _handler.OnConcluido = (ok, msg) => Dispatcher.Invoke(() =>
            {
                TxtStatus.Text = msg;
                Recarregar();
            });
            _externalEvent.Raise();
        }

        private void BtnRestaurar_Click(object sender, RoutedEventArgs e)
        {
            // The restore request carries no material id; the handler's result and message are
            // ignored.
            _handler.AcaoAtual = MateriaisEventHandler.Acao.RestaurarVista;
            _handler.OnConcluido = (_, _) => Dispatcher.Invoke(() => TxtStatus.Text = "Vista restaurada.");
            _externalEvent.Raise();
        }

        // ─── Botões dos cards da lista ────────────────────────────────────

        private void BtnDuplicar_Click(object sender, RoutedEventArgs e)
        {
            // Card buttons carry their row in `Tag`; a sender without a `MaterialRow` tag does
            // nothing.
            if ((sender as FrameworkElement)?.Tag is MaterialRow row) Duplicar(row);
        }

        private void BtnSelecionar_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.Tag is MaterialRow row) Selecionar(row);
        }

        private void BtnExcluir_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.Tag is MaterialRow row) ExcluirMaterial(row);
        }

        // ─── Botões do editor ─────────────────────────────────────────────

        private void BtnSelecionarElementos_Click(object sender, RoutedEventArgs e)
        {
            // Acts only when a row has been selected.
            if (_selecionado is { } row) Selecionar(row);
        }

        private void BtnIsolar_Click(object sender, RoutedEventArgs e)
        {
            if (_selecionado is { } row) Isolar(row);
        }

        private void BtnCapturar_Click(object sender, RoutedEventArgs e)
        {
            if (_selecionado is { } row) CapturarVista(row);
        }

        private void BtnRestaurarPreview_Click(object sender, RoutedEventArgs e)
        {
            _handler.AcaoAtual = MateriaisEventHandler.Acao.RestaurarVista;
            _handler.OnConcluido = (_, _) => Dispatcher.Invoke(() => TxtStatus.Text = "Vista restaurada.");
            _externalEvent.Raise();
        }

        private void BtnFecharPreview_Click(object sender, RoutedEventArgs e)
        {
            // Hiding the panel also drops the image reference.
            PainelPreview.Visibility = Visibility.Collapsed;
            ImgPreview.Source = null;
        }

        private void BtnAplicarNaSeleção_Click(object sender, RoutedEventArgs e)
        {
            if (_selecionado == null) return;
            // Applies the selected material to whatever elements are currently selected in Revit.
            _handler.AcaoAtual = MateriaisEventHandler.Acao.AplicarNaSeleção;
            _handler.MaterialId = _selecionado.Id;
            _handler.OnConcluido = (ok, msg) => Dispatcher.Invoke(() => TxtStatus.Text = msg);
            _externalEvent.Raise();
        }

        private void BtnDuplicarEditor_Click(object sender, RoutedEventArgs e)
        {
            if (_selecionado is { } row) Duplicar(row);
        }

        private void BtnExcluirEditor_Click(object sender, RoutedEventArgs e)
        {
            if (_selecionado is { } row) ExcluirMaterial(row);
        }

        // ─── Cor / Nome ───────────────────────────────────────────────────

        private void TxtNome_LostFocus(object sender, RoutedEventArgs e)
        {
            if (_atualizandoEditor || _selecionado == null) return;
            var novoNome = TxtNome.Text.Trim();
            // An empty or unchanged name sends nothing. Leaving the box empty keeps the old name
            // in Revit, although the box still shows the empty text.
            if (string.IsNullOrEmpty(novoNome) || novoNome == _selecionado.Nome) return;

            // The row is captured now: by the time the callback runs another row may be selected.
            var row = _selecionado;
            _handler.AcaoAtual = MateriaisEventHandler.Acao.Renomear;
            _handler.MaterialId = row.Id;
            _handler.NovoNome = novoNome;
            _handler.OnConcluido = (ok, _) => Dispatcher.Invoke(() =>
            {
                if (ok)
                {
                    // The local row takes the new name only when Revit reports success. On failure
                    // nothing changes and no status is shown.
                    row.Nome = novoNome;
                    TxtStatus.Text = "Nome atualizado.";
                }
            });
            _externalEvent.Raise();
        }

        private void RgbChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            if (_atualizandoEditor || _selecionado == null) return;

            // All three boxes must parse as 0–255. For example, "256" or an empty box returns
            // before anything is sent.
            if (!byte.TryParse(TxtR.Text, out var r) ||
                !byte.TryParse(TxtG.Text, out var g) ||
                !byte.TryParse(TxtB.Text, out var b))
                return;

            var cor = System.Windows.Media.Color.FromRgb(r, g, b);
            PreviewCor.Background = new SolidColorBrush(cor);
            // The row and swatch are updated before Revit confirms the change. If Revit refuses
            // it, the row gets its previous colour back and the status shows the error.
            var row = _selecionado;
            var corAnterior = row.Cor;
            // `_selecionado` is the same object as `row` here, so the revert in the callback
            // targets the row that was edited.
            _selecionado.Cor = cor;

            _handler.AcaoAtual = MateriaisEventHandler.Acao.AlterarCor;
            _handler.MaterialId = _selecionado.Id;
            _handler.R = r; _handler.G = g; _handler.B = b;
            _handler.OnConcluido = (ok, msg) => Dispatcher.Invoke(() =>
            {
                if (!ok) row.Cor = corAnterior;
                TxtStatus.Text = ok ? "Cor atualizada." : msg;
            });
            _externalEvent.Raise();
        }

        private void SldTransp_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_atualizandoEditor || _selecionado == null) return;
            // The slider value is truncated, so 42.7 is sent as 42.
            var valor = (int)SldTransp.Value;
            LblTransp.Text = $"{valor}%";

            _handler.AcaoAtual = MateriaisEventHandler.Acao.AlterarTransparencia;
            _handler.MaterialId = _selecionado.Id;
            _handler.Transparencia = valor;
            // The transparency result is discarded; no status message follows.
            _handler.OnConcluido = (_, _) => { };
            _externalEvent.Raise();
        }

        private void PreviewCor_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // With no selection, the dialog starts at 128,128,128.
            var r = _selecionado?.CorR ?? 128;
            var g = _selecionado?.CorG ?? 128;
            var b = _selecionado?.CorB ?? 128;

            var txt = MostrarInputDialog("Cor do Material",
                "Digite RGB separado por vírgula (ex: 255,128,0):",
                $"{r},{g},{b}");

            if (string.IsNullOrWhiteSpace(txt)) return;
            // Exactly three parts are required. For example, "255,128" or "1,2,3,4" returns
            // without change.
            var partes = txt.Split(',');
            if (partes.Length != 3) return;

            if (!byte.TryParse(partes[0].Trim(), out r) ||
                !byte.TryParse(partes[1].Trim(), out g) ||
                !byte.TryParse(partes[2].Trim(), out b))
                return;

            // Writing the three boxes under the guard stops `RgbChanged` from firing on
            // half-updated values. One explicit call follows instead.
            _atualizandoEditor = true;
            TxtR.Text = r.ToString();
            TxtG.Text = g.ToString();
            TxtB.Text = b.ToString();
            _atualizandoEditor = false;

            // `RgbChanged` never reads its event args, so null is passed. It still returns early
            // when no row is selected.
            RgbChanged(sender, null);
        }

        // ─── Ações comuns ─────────────────────────────────────────────────

        private void Selecionar(MaterialRow row)
        {
            _handler.AcaoAtual = MateriaisEventHandler.Acao.Selecionar;
            _handler.MaterialId = row.Id;
            // The second callback argument holds either the element count as text or "nenhum" when
            // no element uses the material.
            _handler.OnConcluido = (ok, n) => Dispatcher.Invoke(() => TxtStatus.Text =
                n == "nenhum" ? "Nenhum elemento usa este material."
                              : $"{n} elemento(s) selecionado(s) no Revit.");
            _externalEvent.Raise();
        }

        private void Isolar(MaterialRow row)
        {
            _handler.AcaoAtual = MateriaisEventHandler.Acao.Isolar;
            _handler.MaterialId = row.Id;
            _handler.OnConcluido = (ok, n) => Dispatcher.Invoke(() =>
            {
                TxtStatus.Text = n == "nenhum"
                    ? "Nenhum elemento usa este material."
                    : $"{n} elemento(s) isolado(s) na vista. Clique em 'Restaurar 3D' para desfazer.";
            });
            _externalEvent.Raise();
        }

        private void CapturarVista(MaterialRow row)
        {
            // Status is set first, because the capture finishes only after the handler has run.
            TxtStatus.Text = "Capturando vista 3D... aguarde.";
            _handler.AcaoAtual = MateriaisEventHandler.Acao.IsolarECapturar;
            _handler.MaterialId = row.Id;
            // On success this callback stays silent; the success status comes from
            // `OnImagemPronta`.
            _handler.OnConcluido = (ok, msg) => Dispatcher.Invoke(() =>
            {
                if (!ok) TxtStatus.Text = msg;
            });
            // Receives a path to the captured image file.
            _handler.OnImagemPronta = caminho => Dispatcher.Invoke(() =>
            {
                try
                {
                    var bitmap = new BitmapImage();
                    bitmap.BeginInit();
                    bitmap.UriSource = new Uri(caminho);
                    // `OnLoad` reads the whole file during `EndInit`, so the file can be deleted
                    // afterward. `Freeze` makes the bitmap read-only.
                    bitmap.CacheOption = BitmapCacheOption.OnLoad;
                    bitmap.EndInit();
                    bitmap.Freeze();

                    ImgPreview.Source = bitmap;
                    TxtPreviewTitulo.Text = $"Vista 3D — {row.Nome}  ({row.UsoCount} elemento(s))";
                    PainelPreview.Visibility = Visibility.Visible;
                    TxtStatus.Text = "Captura concluída. Clique em 'Fechar preview' para voltar.";

                    // A failed delete is ignored and leaves the file on disk.
                    try { System.IO.File.Delete(caminho); } catch { }
                }
                catch (Exception ex)
                {
                    TxtStatus.Text = $"Erro ao exibir imagem: {ex.Message}";
                }
            });
            _externalEvent.Raise();
        }

        private void Duplicar(MaterialRow row)
        {
            var nome = MostrarInputDialog("Duplicar Material", "Nome do novo material:",
                $"Cópia de {row.Nome}");
            if (string.IsNullOrWhiteSpace(nome)) return;

            _handler.AcaoAtual = MateriaisEventHandler.Acao.Duplicar;
            _handler.MaterialId = row.Id;
            _handler.NovoNome = nome;
            // Duplication reports through `OnDuplicado` instead of `OnConcluido` and reloads the
            // whole list from the document.
            _handler.OnDuplicado = (novoId, ids) => Dispatcher.Invoke(() =>
            {
                Recarregar();
                TxtStatus.Text = $"Material '{nome}' criado como cópia de '{row.Nome}'.";
            });
            _externalEvent.Raise();
        }

        private void ExcluirMaterial(MaterialRow row)
        {
            // The usage warning is added to the confirmation only when the material is in use.
            var aviso = row.UsoCount > 0
                ? $"\n\n⚠️ Este material está em uso em {row.UsoCount} elemento(s)." : "";

            var result = MessageBox.Show(
                $"Excluir '{row.Nome}'?{aviso}",
                "Confirmar exclusão",
                MessageBoxButton.YesNo, MessageBoxImage.Warning);

            if (result != MessageBoxResult.Yes) return;

            _handler.AcaoAtual = MateriaisEventHandler.Acao.Excluir;
            _handler.MaterialId = row.Id;
            _handler.OnConcluido = (ok, erro) => Dispatcher.Invoke(() =>
            {
                if (ok)
                {
                    // On success the row is removed locally instead of reloading the list, and the
                    // view is rebuilt so the list and counter drop it.
                    _rows.Remove(row);
                    AplicarFiltro();
                    TxtStatus.Text = $"'{row.Nome}' excluído.";
                }
                else
                {
                    TxtStatus.Text = $"Não foi possível excluir: {erro}";
                }
            });
            _externalEvent.Raise();
        }

        // ─── Input dialog simples ─────────────────────────────────────────

        private static string? MostrarInputDialog(string titulo, string prompt, string valorInicial)
        {
            // A modal prompt built in code, returning the trimmed text or null.
            var win = new Window
            {
                Title = titulo,
                Width = 420,
                Height = 150,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                ResizeMode = ResizeMode.NoResize,
                Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(15, 23, 42))
            };

            var panel = new StackPanel { Margin = new Thickness(16) };
            var label = new Label { Content = prompt, Foreground = System.Windows.Media.Brushes.LightGray };
            var box = new TextBox
            {
                Text = valorInicial,
                Margin = new Thickness(0, 6, 0, 10),
                Padding = new Thickness(6, 4, 6, 4)
            };
            // `IsDefault` makes Enter press OK. Setting `DialogResult` closes the window and ends
            // `ShowDialog`.
            var btn = new Button { Content = "OK", Width = 80, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, IsDefault = true };
            btn.Click += (_, _) => win.DialogResult = true;

            panel.Children.Add(label);
            panel.Children.Add(box);
            panel.Children.Add(btn);
            win.Content = panel;

            // The initial text is selected so typing replaces it.
            box.Focus();
            box.SelectAll();

            // Closing the window any other way returns null, which every caller treats as cancel.
            return win.ShowDialog() == true ? box.Text.Trim() : null;
        }
    }
}
