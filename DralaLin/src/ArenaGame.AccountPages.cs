/*
 * Builds the account screens of the front menu, redrawing them every frame from the shared account
 * object and the page fields (accountField, accountCaret, accountAge, offlineArmed, pendingPlayer,
 * page). DrawAccountPage picks one sub-page from the account's state, and buttons change those
 * fields through callbacks so the next frame draws a different step. Form text comes from Draft by
 * field name, and AccountSubmit or account calls send it on. DrawBackupPage makes a player be
 * backed up or kept offline before it earns Aura. Several pages push later lines down by the
 * height of a wrapped terms line.
 */
using System;
using Microsoft.Xna.Framework;
using DralaLin.Presentation;
using DralaLin.Services;
using DralaLin.Services.Online;
using Canvas = DralaLin.Presentation.Canvas;

namespace DralaLin;

public sealed partial class ArenaGame : Game
{
    /// <summary>
    /// account is only dereferenced when the build is a Steam build, thanks to the short-circuit;
    /// steamLook on its own also turns the Steam buttons on.
    /// </summary>
    private bool SteamButtons => (BuildPlatform.Steam && account!.SteamRunning) || steamLook;

    private void DrawAccountPage()
    {
        // With no account object only the modal frame and this notice are drawn, so none of the
        // sub-pages below have to deal with a null account.
        if (account == null) { FrontModal("ACCOUNT", "Online accounts are unavailable in this mode."); return; }
        bool signedIn = account.SignedIn;
        FrontModal("ACCOUNT", signedIn
            ? "Your Aura, items and progress are kept on your account."
            : Kinds ? KindIntro
                : "Optional. Playing as a guest always works, even offline; progress then stays on this computer.");
        // The order of this chain sets precedence: a pending emailed code wins over everything,
        // the age question only shows while not signed in, and an offline player never sees the
        // sign-in form.
        if (account.AwaitingCode != "") DrawAccountCode();
        else if (accountAge != "" && !signedIn) DrawAccountAge();
        else if (OfflinePlayer) DrawAccountOffline();
        else if (!signedIn) DrawAccountGuest();
        else DrawAccountSignedIn();
        // Message colour is chosen in turn: red for errors, muted while offline, gold otherwise.
        if (account.Message != "")
            canvas.Wrap(account.Message, new Vector2(304, 612), 470, 14,
                account.MessageIsError ? Canvas.Red : account.Offline ? Canvas.Muted : Canvas.Gold);
        if (account.Busy) Text("WORKING…", 304, 668, CapSize, Canvas.Muted);
    }

    /// <summary>
    /// Only reached from DrawAccountPage once account is known to be non-null; the backed-up text
    /// names the owner only when OwnAccountName is non-empty.
    /// </summary>
    private string KindIntro => account!.Kind switch
    {
        PlayerKind.New => "Back this player up: sign in, or create an account. Or keep it offline.",
        PlayerKind.BackedUp => account.OwnAccountName is { Length: > 0 } owner
            ? $"Backed up by {owner}. Sign in again to sync this player."
            : "Backed up. Sign in again to sync this player.",
        PlayerKind.SignedOut => "Signed out: this player plays offline. Sign back in to its account to back it up again.",
        _ => "An offline player.",
    };

    /// <summary>The birth-year question before a new account. Only whether an account is allowed is kept, never the year.</summary>
    private void DrawAccountAge()
    {
        // "young" means an account is refused, so only ways onward are offered; any other
        // non-empty value falls through to the question form below.
        if (accountAge == "young")
        {
            Text("NO ACCOUNT FOR NOW", 304, 226, 14, Canvas.TextColor);
            canvas.Wrap(Kinds
                    ? "We can't create an account for you. The whole game is still yours to play offline: your progress stays on this computer."
                    : "We can't create an account for you. The whole game is still yours to play as a guest: your progress stays on this computer.",
                new Vector2(304, 254), 420, 16, NoteInk, false, 3f);
            if (Kinds)
                Button("KEEP IT OFFLINE", new Rectangle(750, 246, 226, 42), () =>
                {
                    // With player kinds the way out keeps the player offline: focus goes back to
                    // the email field, the offline choice is armed so it still needs a confirm,
                    // and if a player is waiting to be made the page goes to the backup choice.
                    LeaveAgeQuestion();
                    accountField = "email";
                    offlineArmed = true;
                    if (pendingPlayer != "") page = "backup";
                    // Drops the buttons registered so far this frame, since they belong to the
                    // page as it was before this click.
                    buttons.Clear();
                }, false, true, true, 14);
            else
                Button("PLAY AS A GUEST", new Rectangle(750, 246, 226, 42), () =>
                {
                    LeaveAgeQuestion();
                    page = "setup";
                    accountField = "";
                    buttons.Clear();
                }, false, true, true, 14);
            Button("BACK TO SIGN IN", new Rectangle(750, 300, 226, 38), BackToSignIn);
            return;
        }
        Text("ONE QUESTION FIRST", 304, 226, 14, Canvas.TextColor);
        Text(canvas.Fit("A new account for " + Draft("email").Trim(), 420, 14),
            304, 250, 14, NoteInk, false);
        AccountInput("year", "WHAT YEAR WERE YOU BORN?", 304, 286, 260);
        // The month field is drawn only when accountAskMonth is set, and the note below moves from
        // y 376 to 450 to make room for it.
        if (accountAskMonth) AccountInput("month", "AND THE MONTH? (1 TO 12)", 304, 360, 260);
        Button("CONTINUE", new Rectangle(750, 306, 226, 42), AccountSubmit, false, true, true, 14);
        Button("BACK", new Rectangle(750, 360, 226, 38), BackToSignIn);
        float noteY = accountAskMonth ? 450 : 376;
        // Wrap returns the height of the text it drew, so noteY + noteBottom is the note's bottom
        // edge.
        float noteBottom = canvas.Wrap("Four digits, for example 1990. Only whether you can have an account is kept, never the year.",
            new Vector2(304, noteY), 420, 14, Canvas.Muted, false, 3f);
        if (account!.ShowsTerms)
            DrawTermsLine(304, (int)MathF.Ceiling(MathF.Max(noteY + noteBottom, 398)) + 16, 672);
    }

    /// <summary>Draws the account creation terms line and returns the y below it.</summary>
    private int DrawTermsLine(int x, int y, int width)
        => y + (int)MathF.Ceiling(canvas.Wrap(SignupTermsLine, new Vector2(x, y), width, CapSize, NoteInk, false, 3f)) + 14;

    /// <summary>A labelled text field; clicking it focuses it and places the caret.</summary>
    private void AccountInput(string field, string label, int x, int y, int width, bool secret = false)
    {
        Rectangle box = new(x, y + 20, width, 42);
        Text(label, x, y, CapSize, Canvas.Gold);
        bool active = accountField == field;
        if (active) SyncCaret();
        string draft = Draft(field);
        // A secret field shows one asterisk per character, so "abc" becomes "***" and the caret
        // indices stay the same for the masked text.
        string shown = secret ? new string('*', draft.Length) : draft;
        Button("", box, () =>
        {
            // The scroll offset is taken before focus moves, so a click in an already active field
            // lines up with the text as currently scrolled; a newly focused field counts from the
            // start.
            int scroll = active ? ScrollStart(shown, accountCaret, 18, false, width - 30) : 0;
            accountField = caretField = field;
            // A click inside the box puts the caret under the pointer; otherwise it goes to the
            // end of the text.
            accountCaret = box.Contains(mouse) && CaretOn ? CaretAt(shown, mouse.X - (x + CapSize), 18, false, scroll) : shown.Length;
        });
        if (active) canvas.Border(box, Canvas.Gold, 2);
        DrawCaretText(shown, accountCaret, active, new Vector2(x + CapSize, y + 10 + 20), 18, width - 24, Canvas.TextColor, false);
    }

    /// <summary>An offline player's account page: it can't be backed up, but it can be renamed.</summary>
    private void DrawAccountOffline()
    {
        Text("AN OFFLINE PLAYER", 304, 226, 14, Canvas.TextColor);
        canvas.Wrap(AccountPlayer + "'s Aura, items and progress stay on this computer, and its runs don't rank online. "
            + "An offline player can't be backed up: to use an account, make a new player on the players screen and back that one up.",
            new Vector2(304, 254), 670, 16, NoteInk, false, 3f);
        Button("CHANGE NAME", new Rectangle(304, 350, 226, 42), StartRename, false, false, true, 14);
    }

    /// <summary>Backing up the player the run chose, before anything is earned. Practice plays without it: nothing banks, nothing ranks.</summary>
    private void DrawBackupPage()
    {
        // Without an account there is nothing to back up with, so the page falls back to setup.
        if (account == null) { page = "setup"; return; }
        // An empty pendingPlayer means the run already chose an existing player; otherwise a new
        // one is still to be named after this choice.
        bool chosen = pendingPlayer == "";
        FrontModal(chosen ? "BEFORE YOUR FIRST AURA" : "A NEW CHALLENGER", chosen
            ? $"Choose for {settings.Player} before it earns any: backed up by an account, or kept on this computer."
            : "Choose first: backed up by an account, or kept on this computer. The name comes next.");
        // Two 322-wide panels side by side, 28 apart, both 310 tall.
        Rectangle yes = new(304, 226, 322, 310), no = new(654, 226, 322, 310);
        foreach (var (box, meaning) in new[] { (yes, Canvas.Green), (no, Canvas.Muted) })
        {
            canvas.Rect(box, Canvas.WithOpacity(Canvas.Bg, 0.5f));
            canvas.Border(box, Canvas.WithOpacity(meaning, 0.7f));
        }
        Text("BACKED UP", yes.X + 20, yes.Y + 20, 16, Canvas.Green);
        canvas.Wrap("Its Aura, items and progress are kept on its account: safe, and on every computer you sign in on. It takes its account's name, and its runs rank on the online leaderboards. Played offline, its runs upload when you're back online.", new Vector2(yes.X + 20, yes.Y + 52), yes.Width - 40, 14, NoteInk, false, 3f);
        bool steam = SteamButtons;
        Button(steam ? "BACK UP WITH STEAM" : "SIGN IN OR CREATE ONE", new Rectangle(yes.X + 20, yes.Bottom - 62, yes.Width - 40, 42),
            () => { if (steam) account.SignInSteam(); OpenAccount(); }, false, true, true, 14);
        // Counts how far the terms line under the left panel reaches past y 560 and shifts the
        // bottom note down by that much, or by 0 if it stays above.
        int terms = steam && account!.ShowsTerms ? Math.Max(0, DrawTermsLine(yes.X, yes.Bottom + 12, yes.Width) - 560) : 0;
        Text(offlineArmed ? "OFFLINE FOR GOOD?" : "OFFLINE", no.X + 20, no.Y + 20, 16, offlineArmed ? Canvas.Red : Canvas.TextColor);
        canvas.Wrap(offlineArmed
            ? "This player will stay on this computer only. It can never be backed up or rank online, even later. To use an account, make another player."
            : "Its progress stays on this computer only, with its own Shop. Its runs don't rank online, and it can't be backed up later." + (chosen ? "" : " You name it next."),
            new Vector2(no.X + 20, no.Y + 52), no.Width - 40, 14, offlineArmed ? Canvas.TextColor : NoteInk, false, 3f);
        // Once armed, the offline panel shows a red confirm and a cancel; cancel clears the flag
        // and drops this frame's buttons.
        if (offlineArmed)
        {
            Button("YES, KEEP IT OFFLINE", new Rectangle(no.X + 20, no.Bottom - 112, no.Width - 40, 42), KeepOffline, false, false, true, 14, Canvas.Red);
            Button("CANCEL", new Rectangle(no.X + 20, no.Bottom - 62, no.Width - 40, 42), () => { offlineArmed = false; buttons.Clear(); }, false, false, true, 14);
        }
        else Button("KEEP IT OFFLINE", new Rectangle(no.X + 20, no.Bottom - 62, no.Width - 40, 42), KeepOffline, false, false, true, 14);
        canvas.Wrap(chosen
                ? KeyCaps ? "Not sure yet? BACK goes back. Practice pays no Aura, so it plays without choosing."
                    : "Not sure yet? BACK / ESC goes back. Practice pays no Aura, so it plays without choosing."
                : KeyCaps ? "Not sure yet? BACK goes back, and no player is made until you choose."
                    : "Not sure yet? BACK / ESC goes back, and no player is made until you choose.",
            new Vector2(304, 560 + terms), 470, 14, Canvas.Muted);
    }

    /// <summary>The sign-in form for a player that is not signed in, with a note on what signing in does for it.</summary>
    private void DrawAccountGuest()
    {
        AccountInput("email", "EMAIL", 304, 226, 420);
        AccountInput("password", "PASSWORD", 304, 300, 420, secret: true);
        Button("SIGN IN", new Rectangle(750, 246, 226, 42), () => account!.SignIn(Draft("email"), Draft("password")), false, true, true, 14);
        if (account!.MayCreateAccount)
            Button("CREATE ACCOUNT", new Rectangle(750, 300, 226, 42), StartCreateAccount, false, false, true, 14);
        // When accounts can't be created this button moves up into the create button's slot at y
        // 300.
        Button("FORGOT PASSWORD", new Rectangle(750, account.MayCreateAccount ? 354 : 300, 226, 38),
            () => account!.ForgotPassword(Draft("email")));
        // The terms line only shows beside the create option; terms then holds how far its bottom
        // reaches past y 400, used to push the notes below down.
        int terms = account.ShowsTerms && account.MayCreateAccount ? Math.Max(0, DrawTermsLine(304, 374, 420) - 400) : 0;
        if (!Kinds)
        {
            canvas.Wrap("An account keeps your Aura, items and progress safe and brings them to every computer and build you sign in on. "
                + "Creating one sends a code to your email to confirm it. Your progress as a guest comes with you.",
                new Vector2(304, 400 + terms), 670, 14, NoteInk, false, 3f);
            if (BuildPlatform.Steam)
                Text(account.Busy ? "Signing in with Steam…" : "Steam signs you in automatically while Steam is running.",
                    304, 470 + terms, 14, Canvas.Muted, false);
        }
        else
        {
            // The note depends on the player's kind; the default covers players whose session
            // ended and explains what signing in does to purchases made meanwhile.
            string note = account.Kind switch
            {
                PlayerKind.New => "Backed up, this player's Aura, items and progress are kept on its account, "
                    + "on every computer you sign in on, and its runs rank online. "
                    + "Creating an account sends a code to your email to confirm it.",
                PlayerKind.SignedOut => (signedOutLoss == (0, 0)
                    ? "Signing back in to this player's account replaces what it earns and buys while signed out with the account's progress. "
                    : $"Signing back in drops the {signedOutLoss.Aura:N0} Aura it earned and the {signedOutLoss.Items} item{(signedOutLoss.Items == 1 ? "" : "s")} it bought while signed out: its account's progress replaces them. ")
                    + "Runs it played before signing out still upload.",
                _ => !store.SignedOutShopping
                    ? "This player's runs since its session ended wait to upload: they go up when you sign in. " +
                        "Its Aura is its account's, so the Shop opens once you're signed in."
                    : "This player's runs since its session ended wait to upload: they go up when you sign in. " +
                        (signedOutLoss.Items == 0
                            ? "Until then it can shop with its account's Aura as last synced, but signing in drops what it buys and brings back its account's Aura and items."
                            : $"Signing in drops the {signedOutLoss.Items} item{(signedOutLoss.Items == 1 ? "" : "s")} it bought since then and brings back its account's Aura and items."),
            };
            // An armed offline choice replaces whichever note was picked above with the confirm
            // question.
            if (offlineArmed)
                note = "Keep " + (pendingPlayer != "" ? "this player" : AccountPlayer) +
                    " offline for good? It will stay on this computer only, and can never be backed up or rank online, even later.";
            // Colour priority: red while the offline choice is armed, gold for a signed-out
            // player, the note ink otherwise.
            canvas.Wrap(note, new Vector2(304, 400 + terms), 420, 14, offlineArmed ? Canvas.Red : account.Kind == PlayerKind.SignedOut ? Canvas.Gold : NoteInk, false, 3f);
            // Only a new player may be kept offline here, and once armed it needs this second, red
            // confirm.
            if (account.Kind == PlayerKind.New && offlineArmed)
            {
                Button("YES, KEEP IT OFFLINE", new Rectangle(750, 408, 226, 38), KeepOffline, false, false, true, CapSize, Canvas.Red);
                Button("CANCEL", new Rectangle(750, 454, 226, 38), () => { offlineArmed = false; buttons.Clear(); });
            }
            else if (account.Kind == PlayerKind.New)
                Button("KEEP IT OFFLINE", new Rectangle(750, 408, 226, 38), KeepOffline);
            if (SteamButtons)
                Button("SIGN IN WITH STEAM", new Rectangle(304, 500 + terms, 226, 38), account.SignInSteam);
        }
        // Keyboard hints show as key caps when KeyCaps is set, and as one plain line otherwise.
        if (KeyCaps)
            KeyRow(304, 558 + terms, true, new Cap("TAB", "Next field", ""), new Cap("ENTER", "Sign in"));
        else
            Text("Tab moves between fields. Enter signs in.", 304, 550 + terms, CapSize, Canvas.Muted, false);
    }

    /// <summary>The emailed confirmation code, or the password reset code and the chosen new password.</summary>
    private void DrawAccountCode()
    {
        // AwaitingCode holds a prefix, a colon and the email; the "recovery:" prefix marks a
        // password reset instead of an email confirmation.
        bool recovery = account!.AwaitingCode.StartsWith("recovery:");
        // The link wording applies only to confirming an email, never to a password reset.
        bool watching = !recovery && account.ConfirmsByLink;
        string email = account.AwaitingCode[(account.AwaitingCode.IndexOf(':') + 1)..];
        Text(recovery ? "RESET YOUR PASSWORD" : "CONFIRM YOUR EMAIL", 304, 226, 14, Canvas.TextColor);
        Text(watching ? canvas.Fit("Open the link in the email we sent to " + email, 430, 14)
            : "Enter the code from the email we sent to " + email, 304, 250, 14, NoteInk, false);
        AccountInput("code", watching ? "OR ENTER ITS CODE" : "CODE", 304, 286, 260);
        if (recovery) AccountInput("newpw", "NEW PASSWORD", 304, 360, 420, secret: true);
        if (watching)
        {
            // When the account watches the link the screen moves on by itself; otherwise the
            // player is told to press CONFIRM with the code field left empty.
            canvas.Wrap(account.WatchesLink
                    ? "Open it on any device, your phone too: this screen carries on by itself within a few seconds."
                    : "Opened it? Press CONFIRM with no code to sign in.",
                new Vector2(304, 366), 420, 14, Canvas.Muted, false, 3f);
            if (account.WatchesLink)
                Text("WAITING FOR THE LINK…", 304, 430, CapSize, Canvas.Muted);
        }
        Button("CONFIRM", new Rectangle(750, 306, 226, 42), AccountSubmit, false, true, true, 14);
        // Resending is offered only for email confirmation, not during a password reset.
        if (!recovery)
            Button(watching ? "SEND A NEW EMAIL" : "SEND A NEW CODE", new Rectangle(750, 360, 226, 38), account.ResendCode);
        // After cancelling, focus goes back to the email field for a signed-out player and to no
        // field for a signed-in one.
        Button("CANCEL", new Rectangle(750, 408, 226, 38), () => { account.CancelCode(); accountField = account.SignedIn ? "" : "email"; });
    }
}
