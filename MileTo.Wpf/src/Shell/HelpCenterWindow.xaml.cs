using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace MileTo.Wpf.Shell;

public partial class HelpCenterWindow : Window, INotifyPropertyChanged
{
    /// <summary>
    /// At most one tracked help window per process; it is cleared when that window closes.
    /// </summary>
    private static HelpCenterWindow? _activeInstance;

    public event PropertyChangedEventHandler? PropertyChanged;

    public ObservableCollection<HelpTopic> FilteredTopics
    {
        get => _filteredTopics;
        set
        {
            _filteredTopics = value;
            OnPropertyChanged(nameof(FilteredTopics));
        }
    }

    private ObservableCollection<HelpTopic> _filteredTopics = new();

    public HelpTopic? SelectedTopic
    {
        get => _selectedTopic;
        set
        {
            if (_selectedTopic != value)
            {
                _selectedTopic = value;
                OnPropertyChanged(nameof(SelectedTopic));
            }
        }
    }

    private HelpTopic? _selectedTopic;

    public HelpCenterWindow()
    {
        InitializeComponent();

        // Modern WPF Data Binding support configuration
        DataContext = this;

        // Cargar lista completa del repositorio
        FilteredTopics = new ObservableCollection<HelpTopic>(HelpTopicRepository.AllTopics);

        // Seleccionar el primer elemento descriptivo por defecto
        SelectedTopic = FilteredTopics.FirstOrDefault();
    }

    /// <summary>
    /// Abre la ventana de Ayuda en modo no bloqueante (Modeless) o enfoca su instancia activa existente,
    /// configurando de forma segura la ventana padre (Owner) si se proporciona.
    /// </summary>
    public static void ShowTopic(string topicId, Window? owner = null)
    {
        // IsLoaded rules out an instance that exists but is not yet shown.
        if (_activeInstance != null && _activeInstance.IsLoaded)
        {
            _activeInstance.SelectTopic(topicId);
            
            // Activate alone does not restore a minimized window, so its state is reset first.
            if (_activeInstance.WindowState == WindowState.Minimized)
            {
                _activeInstance.WindowState = WindowState.Normal;
            }
            
            _activeInstance.Activate();
            return;
        }

        var window = new HelpCenterWindow();
        
        // Configurar propietario de forma segura (Modeless) si está presente y cargado
        if (owner != null && owner.IsLoaded)
        {
            window.Owner = owner;
        }

        // The topic is selected before Show so the window opens on it.
        window.SelectTopic(topicId);
        // Recorded before Show so a second call made while the first is opening finds no loaded
        // instance and opens another window.
        _activeInstance = window;
        
        // Clearing on Closed lets the next call build a fresh window, because a closed Window
        // cannot be shown again.
        window.Closed += (_, _) => 
        {
            _activeInstance = null;
        };
        
        window.Show();
    }

    /// <summary>
    /// Navega y selecciona automáticamente el tópico indicado por su identificador público.
    /// </summary>
    public void SelectTopic(string topicId)
    {
        var target = HelpTopicRepository.GetTopic(topicId);
        // Clearing the search box raises TextChanged, which reloads the full list so the target
        // can be found and selected.
        if (!FilteredTopics.Contains(target))
        {
            SearchBox.Text = string.Empty;
        }

        SelectedTopic = target;
        TopicsListBox.ScrollIntoView(target);
    }

    private void OnSearchBoxTextChanged(object sender, TextChangedEventArgs e)
    {
        // Unlike the embedded control, there is no clear button here, so no query flag is tracked.
        var results = HelpTopicRepository.Search(SearchBox.Text).ToList();
        FilteredTopics = new ObservableCollection<HelpTopic>(results);

        // Autoseleccionar el primer resultado que coincida mientras el usuario tipea
        if (FilteredTopics.Any() && !FilteredTopics.Contains(SelectedTopic))
        {
            SelectedTopic = FilteredTopics.First();
        }
    }

    private void OnTopicSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Binding nativo del ListBox a través de SelectedTopic ya controla esto
    }

    private void OnCloseClick(object sender, RoutedEventArgs e)
    {
        Close();
    }

    protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
