namespace Solderen.Games.Vagrant.Title
{
    /// <summary>
    /// Logo splash shown before the title.
    /// </summary>
    public enum TitleLogo
    {
        /// <summary>
        /// None is 0 and is the default, so an unset logo value reads as no splash. Publisher is 1
        /// and Developer is 2.
        /// </summary>
        None,
        Publisher,
        Developer
    }

    /// <summary>
    /// Canvas the title draws on.
    /// </summary>
    public enum TitleCanvas
    {
        /// <summary>
        /// Boot is 0, so default(TitleCanvas) is Boot rather than Title.
        /// </summary>
        Boot,
        Title
    }

    /// <summary>
    /// Stage of the title sequence.
    /// </summary>
    public enum TitleStage
    {
        /// <summary>
        /// Publisher is 0, so default(TitleStage) is Publisher and not a neutral value. The stages
        /// take implicit values 0 to 8 in the order listed, ending at ClearSave.
        /// </summary>
        Publisher,
        Developer,
        Intro,
        Menu,
        NewGame,
        Field,
        Continue,
        Attract,
        ClearSave
    }

    /// <summary>
    /// Services the title screen requires from the game.
    /// </summary>
    public interface ITitleHost
    {
        /// <summary>
        /// Whether a save exists.
        /// </summary>
        bool HasSave { get; }

        /// <summary>
        /// Mono sound setting.
        /// </summary>
        bool MonoSound { get; set; }

        /// <summary>
        /// Vibration setting.
        /// </summary>
        bool Vibration { get; set; }

        /// <summary>
        /// Whether music is playing.
        /// </summary>
        bool MusicPlaying { get; }

        /// <summary>
        /// Plays the intro.
        /// </summary>
        void PlayIntro();

        /// <summary>
        /// Stops music.
        /// </summary>
        void StopMusic();

        /// <summary>
        /// Plays one sound.
        /// </summary>
        void PlaySound(int id, int voice, int pan, int volume);

        /// <summary>
        /// Previews controller vibration.
        /// </summary>
        void PreviewVibration(float weak, float strong, float seconds);

        /// <summary>
        /// Whether the settings page is open.
        /// </summary>
        bool SettingsOpen { get; }

        /// <summary>
        /// Opens the settings page.
        /// </summary>
        void OpenSettings();

        /// <summary>
        /// Opens the Load page.
        /// </summary>
        void OpenLoad();

        /// <summary>
        /// Opens the clear-save page at a location.
        /// </summary>
        void OpenClearSave(int location);

        /// <summary>
        /// Steps the open memory-card page.
        /// </summary>
        TitleCardResult StepCards(TitlePad pressed);

        /// <summary>
        /// Closes the clear-save page.
        /// </summary>
        void CloseClearSave();

        /// <summary>
        /// Resumes a loaded game.
        /// </summary>
        void ResumeGame();

        /// <summary>
        /// Starts a new game.
        /// </summary>
        void StartNewGame();

        /// <summary>
        /// Starts the attract demo in one map.
        /// </summary>
        void StartDemo(int zone, int map);

        /// <summary>
        /// Whether the demo has finished.
        /// </summary>
        bool DemoFinished { get; }

        /// <summary>
        /// Demo failure text, if any.
        /// </summary>
        string DemoFailure { get; }

        /// <summary>
        /// Ends the demo.
        /// </summary>
        void EndDemo();
    }
}
