/*
 * Wraps a NoteItem so a view can bind to its fields, raising change notifications only for Name,
 * Category and IsStarred; the other setters write to the model silently. The star command flips
 * the flag at once, asks the requests service to toggle it, and flips it back if that call throws.
 */
using System;
using System.Windows.Input;

using Ixvanix.Models.Models.Misc;
using Ixvanix.Requests.Requests;
using GalaSoft.MvvmLight;
using Microsoft.Extensions.DependencyInjection;
using NeatView.Misc;


namespace Ixvanix.App.ViewModels.Notes
{
    /// <summary>
    /// View model for a single note: a typed view onto a NoteItem model, with
    /// the star toggle persisted through the notes requests service.
    /// </summary>
    public class NoteViewModel : ViewModelBase
    {
        private readonly NoteItem _model;
        /// <summary>
        /// Not readonly because SetRequestsService supplies it after construction; it stays null
        /// until then.
        /// </summary>
        private INotesRequestsService _requestsService;

        public NoteViewModel(NoteItem model)
        {
            _model = model;
        }


        public void SetRequestsService(INotesRequestsService service)
        {
            _requestsService = service;
        }


        public string Id
        {
            get => Model.Id;
            set => Model.Id = value;
        }

        public string Name
        {
            get => Model.Name;
            set
            {
                Model.Name = value;
                RaisePropertyChanged(nameof(Name));
            }
        }

        public DateTime Created
        {
            get => Model.Created;
            set => Model.Created = value;
        }

        public DateTime Updated
        {
            get => Model.Updated;
            set => Model.Updated = value;
        }

        public string Content
        {
            get => Model.Content;
            set => Model.Content = value;
        }

        public string Category
        {
            // A null category reads as an empty string, so bindings never receive null.
            get => Model.Category ?? "";
            set
            {
                Model.Category = value;
                RaisePropertyChanged(nameof(Category));
            }
        }

        public bool IsStarred
        {
            get => Model.IsStarred;
            set
            {
                Model.IsStarred = value;
                RaisePropertyChanged(nameof(IsStarred));
            }
        }

        /// <summary>
        /// Each read of this property builds a new command instance.
        /// </summary>
        public ICommand ToggleStarCommand => new DelegateCommand(async () =>
        {
            IsStarred = !IsStarred;
            try
            {
                await _requestsService.ToggleStar(Id);
            }
            catch (Exception)
            {
                // Undoes the early flip: false becomes true before the call and returns to false
                // if it throws, including when no service was set.
                IsStarred = !IsStarred;
            }
        });

        public NoteItem Model => _model;
    }
}
