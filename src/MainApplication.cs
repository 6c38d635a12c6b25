/*
 * Android application object that starts MAUI through MauiProgram and restyles every native Entry.
 * In the constructor it appends an Entry handler mapping that makes the edit text's underline
 * transparent, sets a black highlight and tints the cursor white. On API 29 and later it uses the
 * public cursor and selection-handle drawable properties. Below API 29 it reads private TextView
 * and Editor fields by reflection. Any exception from the cursor and handle styling is swallowed,
 * so the Entry keeps its default look for those parts.
 */
using Android.App;
using Android.Content.Res;
using Android.Graphics;
using Android.Graphics.Drawables;
using Microsoft.Maui.Handlers;
using Java.Lang.Reflect;

namespace MobileClientV2;

[Application]
public class MainApplication : MauiApplication
{
    /// <summary>
    /// The Android runtime creates the application object through this constructor, and the mapping
    /// is added here before CreateMauiApp builds any handler.
    /// </summary>
    public MainApplication(IntPtr handle, Android.Runtime.JniHandleOwnership ownership)
        : base(handle, ownership)
    {

        // Appended mappings run after MAUI's own ones for the same handler, so these settings
        // override its defaults.
        EntryHandler.Mapper.AppendToMapping("Entry", (handler, view) =>
        {
            // The mapper is shared by every IEntry view, and this check limits the styling to
            // Controls Entry.
            if (view is Microsoft.Maui.Controls.Entry)
            {
                var entryHandler = handler; // handler имеет тип IEntryHandler

                var desiredColor = global::Android.Graphics.Color.Transparent;

                // 1) Фон/нижняя линия
                var entryEdit = entryHandler.PlatformView as AndroidX.AppCompat.Widget.AppCompatEditText;

                // A transparent tint hides the underline that AppCompatEditText draws as its
                // background.
                entryEdit.BackgroundTintList = ColorStateList.ValueOf(desiredColor);

                // 2) Цвет выделения
                entryEdit.SetHighlightColor(global::Android.Graphics.Color.Black);


                // GetDeclaredField throws when a field is absent on the device's Android build;
                // the empty catch then leaves the cursor and handles unchanged.
                try
                {
                    var entryEditText = (AndroidX.AppCompat.Widget.AppCompatEditText)entryHandler.PlatformView;
                    // From API 29, TextView exposes its cursor and handle drawables, which are
                    // tinted in place here.
                    if (OperatingSystem.IsAndroidVersionAtLeast(29))
                    {
                        entryEditText.TextCursorDrawable?.SetTint(global::Android.Graphics.Color.White);
                        // On this path the selection handles are hidden by a transparent tint.
                        entryEditText.TextSelectHandleLeft?.SetTint(global::Android.Graphics.Color.Transparent);
                        entryEditText.TextSelectHandleRight?.SetTint(global::Android.Graphics.Color.Transparent);
                        entryEditText.TextSelectHandle?.SetTint(global::Android.Graphics.Color.Transparent);
                    }
                    else
                    {
                        // Below API 29 there is no public accessor, so private fields declared on
                        // TextView itself are read.
                        var textViewClass = Java.Lang.Class.FromType(typeof(global::Android.Widget.TextView));


                        // This field holds the cursor's drawable resource id, which is loaded and
                        // tinted before being written back.
                        var cursorField = textViewClass.GetDeclaredField("mCursorDrawableRes");
                        cursorField.Accessible = true;
                        int cursorRes = cursorField.GetInt(entryEditText);

                        var drawable = entryEditText.Context.GetDrawable(cursorRes);

                        // Color
                        drawable.SetTint(global::Android.Graphics.Color.White);

                        // Editor's cursor field is set to a two-element array, with the same
                        // tinted drawable in both slots.
                        Drawable[] drawables = { drawable, drawable };

                        var editorField = textViewClass.GetDeclaredField("mEditor");
                        editorField.Accessible = true;
                        var editorInstance = editorField.Get(entryEditText);

                        // The field is looked up on the editor object's runtime class.
                        var drawableField = editorInstance.Class.GetDeclaredField("mCursorDrawable");
                        drawableField.Accessible = true;
                        drawableField.Set(editorInstance, drawables);


                        var selectHandleLeftField = editorInstance.Class.GetDeclaredField("mSelectHandleLeft");
                        selectHandleLeftField.Accessible = true;
                        var selectHandleLeft = (Drawable)selectHandleLeftField.Get(editorInstance);
                        // Handle drawables can still be null if no selection has been shown yet,
                        // so they are tinted only when present.
                        if (selectHandleLeft != null)
                            selectHandleLeft.SetTint(global::Android.Graphics.Color.White);


                        var selectHandleRightField = editorInstance.Class.GetDeclaredField("mSelectHandleRight");
                        selectHandleRightField.Accessible = true;
                        var selectHandleRight = (Drawable)selectHandleRightField.Get(editorInstance);
                        if (selectHandleRight != null)
                            selectHandleRight.SetTint(global::Android.Graphics.Color.White);
                    }
                }
                catch
                {
                }
            }
        });

    }

    /// <summary>
    /// Builds the MauiApp from the shared configuration in MauiProgram.
    /// </summary>
    protected override MauiApp CreateMauiApp() => MauiProgram.CreateMauiApp();
}
