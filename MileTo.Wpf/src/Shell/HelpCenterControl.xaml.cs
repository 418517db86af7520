/*
 * Shows a searchable list of help topics from HelpTopicRepository and binds its own XAML to
 * itself. Editing the search box rebuilds FilteredTopics from the repository's search and keeps
 * the current selection if it is still listed, otherwise it picks the first match. SelectTopic
 * clears the search first when the requested topic is not in the current list, so that the list is
 * refiltered before the topic is selected. The close button only raises CloseRequested, leaving
 * the host to remove the control.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace MileTo.Wpf.Shell;

public partial class HelpCenterControl : UserControl, INotifyPropertyChanged
{
    public event EventHandler? CloseRequested;

    public event PropertyChangedEventHandler? PropertyChanged;

    public ObservableCollection<HelpTopic> FilteredTopics
    {
        get => _filteredTopics;
        set
        {
            // There is no equality check here, so each assignment of a new collection notifies the
            // list to rebind.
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

    public bool HasSearchQuery
    {
        get => _hasSearchQuery;
        set
        {
            if (_hasSearchQuery != value)
            {
                _hasSearchQuery = value;
                OnPropertyChanged(nameof(HasSearchQuery));
            }
        }
    }

    private bool _hasSearchQuery;

    public HelpCenterControl()
    {
        InitializeComponent();

        // XAML bindings to FilteredTopics, SelectedTopic and HasSearchQuery resolve against this
        // instance.
        DataContext = this;

        // Cargar lista completa del repositorio
        FilteredTopics = new ObservableCollection<HelpTopic>(HelpTopicRepository.AllTopics);

        // Seleccionar el primer elemento descriptivo por defecto
        SelectedTopic = FilteredTopics.FirstOrDefault();
    }

    /// <summary>
    /// Navega y selecciona automáticamente el tópico indicado por su identificador público.
    /// </summary>
    public void SelectTopic(string topicId)
    {
        var target = HelpTopicRepository.GetTopic(topicId);
        if (!FilteredTopics.Contains(target))
        {
            // Setting the text raises OnSearchBoxTextChanged synchronously, which refilters with
            // an empty query before the selection below.
            SearchBox.Text = string.Empty;
        }

        SelectedTopic = target;
        TopicsListBox.ScrollIntoView(target);
    }

    private void OnSearchBoxTextChanged(object sender, TextChangedEventArgs e)
    {
        string query = SearchBox.Text;
        // A whitespace-only query such as "  " counts as no query.
        HasSearchQuery = !string.IsNullOrWhiteSpace(query);

        var results = HelpTopicRepository.Search(query).ToList();
        // If the query matches nothing, the check below is false and SelectedTopic keeps its
        // previous value.
        FilteredTopics = new ObservableCollection<HelpTopic>(results);

        // Autoseleccionar el primer resultado que coincida mientras el usuario tipea
        if (FilteredTopics.Any() && !FilteredTopics.Contains(SelectedTopic))
        {
            SelectedTopic = FilteredTopics.First();
        }
    }

    private void OnClearSearchClick(object sender, RoutedEventArgs e)
    {
        // This routes through OnSearchBoxTextChanged, which resets HasSearchQuery and the list.
        SearchBox.Text = string.Empty;
    }

    private void OnTopicSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Binding nativo del ListBox a través de SelectedTopic ya controla esto
    }

    private void OnCloseButtonClick(object sender, RoutedEventArgs e)
    {
        CloseRequested?.Invoke(this, EventArgs.Empty);
    }

    protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
