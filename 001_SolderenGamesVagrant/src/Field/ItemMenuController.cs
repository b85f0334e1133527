/*
 * Wraps an ItemMenuPresenter that holds the menu content, while this class owns the overlay layer
 * and the preview stage camera. Each setter forwards its arguments to the presenter and then calls
 * Refresh. Refresh composes the presenter's output into a single 320x224 virtual layer and
 * publishes it under the "item_menu" key. Refresh does nothing while hidden, so content set while
 * hidden is drawn only once Visible becomes true. Camera moves ask the presenter for an eye and
 * pose and pass them to the stage, and Step advances the presenter one frame while the menu is
 * shown.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using CalnoDex.Display;
using Solderen.Games.Vagrant.Installation;
using static Solderen.Games.Vagrant.Installation.DialogueConversion;

namespace Solderen.Games.Vagrant.Field
{
    public sealed class ItemMenuController
    {
        private readonly IScreenOverlay _overlay;
        private readonly IModelPreviewStage _stage;
        private readonly HudLetteringLayout _lettering;
        private readonly bool _hasDigits;
        private readonly Func<string, float> _measureSystemText;

        private readonly FontSheet? _systemFont;
        private bool _visible;
        private readonly ItemMenuPresenter _presenter = new ItemMenuPresenter();

        public ItemMenuController(IScreenOverlay overlay, IModelPreviewStage stage, HudLetteringLayout lettering,
            bool hasDigits, Func<string, float> measureSystemText, FontSheet? systemFont = null)
        { _overlay = overlay; _stage = stage; _lettering = lettering; _hasDigits = hasDigits;
          _measureSystemText = measureSystemText; _systemFont = systemFont; }

        /// <summary>
        /// One layer instance is reused on every Refresh: Compose fills it again and the same
        /// object is handed back to the overlay.
        /// </summary>
        private readonly OverlayLayer _layer = new() { Order = 0, VirtualWidth = 320, VirtualHeight = 224, PixelAspect = 224f / 240f };
        public IReadOnlyList<ItemMenuRow> Rows => _presenter.Rows;
        public (string Text, bool Tell) Help => _presenter.Help;
        public bool MenuWordShown { get => _presenter.MenuWordShown; set => _presenter.MenuWordShown = value; }
        public bool Visible
        {
            get => _visible;
            set
            {
                // Assigning the current value again is a no-op, so it neither clears the layer nor
                // recomposes it.
                if (_visible == value) return;
                _visible = value;
                // Showing composes at once, because any Refresh called while hidden returned early
                // and drew nothing.
                if (!value) { _overlay.ClearLayer("item_menu"); }
                else Refresh();
            }
        }

        public void Enter() { _presenter.Enter(); Refresh(); }

        public void UpdateStageCamera()
        {
            // With no subject on the stage, the camera is left where it is and only the overlay is
            // recomposed.
            if (!_stage.HasSubject)
            {
                Refresh();
                return;
            }

            PlaceEye();
            Refresh();
        }

        public void Set(string header, int category, string title, string count, IReadOnlyList<ItemMenuRow> rows, int chosen, bool browsing, IReadOnlyList<ItemMenuRow>? actions = null, int action = 0)
        { _presenter.Set(header, category, title, count, rows, chosen, browsing, actions, action); Refresh(); }

        public void SetSlots(string header, string[] labels, IReadOnlyList<ItemMenuRow> slots, int chosen, bool strip = true)
        { _presenter.SetSlots(header, labels, slots, chosen, strip); Refresh(); }

        public void SetList(string header, IReadOnlyList<ItemMenuRow> rows, int chosen, ItemMenuStats? stats = null)
        { _presenter.SetList(header, rows, chosen, stats); Refresh(); }

        public void SetContainerTop(string header, IReadOnlyList<ItemMenuRow> rows, int chosen, ItemMenuContainer container)
        { _presenter.SetContainerTop(header, rows, chosen, container); Refresh(); }

        public void SetContainerList(string header, int category, string title, string count, IReadOnlyList<ItemMenuRow> rows, int chosen, ItemMenuContainer container, IReadOnlyList<ItemMenuRow>? actions = null, int action = 0)
        { _presenter.SetContainerList(header, category, title, count, rows, chosen, container, actions, action); Refresh(); }

        public void SetData(string header, IReadOnlyList<ItemMenuRow> rows, int chosen, string label, string time)
        { _presenter.SetData(header, rows, chosen, label, time); Refresh(); }

        public void SetSetup(IReadOnlyList<string> headers, IReadOnlyList<ItemMenuRow> rows, int chosen, bool icons, int rowTop = -1, string caution = "", ItemMenuStats? stats = null, bool assembly = false)
        { _presenter.SetSetup(headers, rows, chosen, icons, rowTop, caution, stats, assembly); Refresh(); }

        public void SetStatus(ItemMenuStatus? status)
        {
            _presenter.SetStatus(status);
            // The eye is placed before Refresh, so bone projection inside Compose already uses the
            // new camera pose.
            PlaceEye();
            Refresh();
        }

        /// <summary>
        /// Only the camera moves here; the overlay is redrawn only by a later Step that reports
        /// changed text, or by a setter.
        /// </summary>
        public void TurnModel(int yaw, int pitch) { _presenter.TurnModel(yaw, pitch); PlaceEye(); }

        public void SetHeader(string header, string caution = "", IReadOnlyList<ItemMenuRow>? answers = null, int chosen = -1)
        { _presenter.SetHeader(header, caution, answers, chosen); Refresh(); }

        public void SetNaming(ItemMenuNaming? naming)
        { _presenter.SetNaming(naming); Refresh(); }

        /// <summary>
        /// One frame: the eye is placed again when the pose changed, and Refresh runs
        /// only when the text changed.
        /// </summary>
        public void Step()
        {
            // Hidden menus skip both camera and text updates, so the presenter's Step is not
            // advanced while hidden.
            if (!_visible) return;
            var (poseChanged, textChanged) = _presenter.Step(_stage.HasSubject);
            if (poseChanged) PlaceEye();
            if (textChanged) Refresh();
        }

        private void PlaceEye() { var (eye, pose) = _presenter.ComputeCameraPose(); _stage.SetCameraPose(eye, pose); }

        private void Refresh()
        {
            if (!_visible) return;
            // The bone callback returns null for negative indices; otherwise it projects the stage
            // bone named "b" plus the index, such as "b3" for 3, passing the fixed arguments
            // unchanged.
            _presenter.Compose(_layer, _lettering, _stage.HasSubject, _hasDigits, _measureSystemText,
                bone => bone >= 0 ? _stage.ProjectBone($"b{bone}", 320f, 256f, -16f) : null,
                _systemFont);
            _overlay.SetLayer("item_menu", _layer);
        }
    }
}
