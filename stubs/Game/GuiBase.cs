// Stand-in for the game's GUI framework: screens (GuiScreen) with a layout of named widgets and
// the controls on them (GUIBase_Switch, GUIBase_Slider, GUIBase_Label, GUIBase_Button), found with
// GuiBaseUtils.GetControl. A layout builds a widget and its control the first time it is asked
// for one. A host or test operates controls as a player would (Toggle, Slide, Press): a disabled
// or hidden control does nothing. SetValue changes a value and, when it changes, calls the
// control's delegate, as the engine's GUI framework does: this is how the options page's
// OnViewReset applies the stored options. A visible screen draws its widgets as labels.
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

public class GUIBase_Widget
{
	public GUIBase_Widget(GUIBase_Layout layout, string name)
	{
		Layout = layout;
		this.name = name;
		Visible = true;
	}

	public GUIBase_Layout Layout { get; private set; }

	public string name { get; private set; }

	public bool Visible { get; private set; }

	/// <summary>Drawn as changed by the player (not yet stored).</summary>
	public bool IsModified { get; private set; }

	public GUIBase_Control Control { get; internal set; }

	public void Show(bool show, bool recursive)
	{
		Visible = show;
	}

	public void SetModify(bool modify, bool recursive)
	{
		IsModified = modify;
	}
}

public class GUIBase_Layout
{
	readonly List<GUIBase_Widget> m_Widgets = new List<GUIBase_Widget>();

	public bool Visible { get; private set; }

	public IList<GUIBase_Widget> Widgets { get { return m_Widgets.AsReadOnly(); } }

	public void Show(bool show)
	{
		Visible = show;
	}

	public GUIBase_Widget GetWidget(string name, bool mustExist)
	{
		GUIBase_Widget widget = m_Widgets.Find(w => w.name == name);
		if (widget == null && mustExist)
		{
			widget = new GUIBase_Widget(this, name);
			m_Widgets.Add(widget);
		}
		return widget;
	}
}

public abstract class GUIBase_Control
{
	public GUIBase_Widget Widget { get; internal set; }

	public bool IsDisabled { get; set; }

	/// <summary>A player can use it: enabled and shown on a shown layout.</summary>
	protected bool Operable
	{
		get { return !IsDisabled && Widget.Visible && Widget.Layout.Visible; }
	}

	internal abstract string Describe();
}

public class GUIBase_Switch : GUIBase_Control
{
	public delegate void SwitchDelegate(bool switchValue);

	SwitchDelegate m_Delegate;

	public bool Value { get; private set; }

	public void RegisterDelegate(SwitchDelegate d)
	{
		m_Delegate = d;
	}

	public void SetValue(bool value)
	{
		if (value == Value)
			return;
		Value = value;
		if (m_Delegate != null)
			m_Delegate(value);
	}

	/// <summary>The player flips the switch; false if it cannot be used.</summary>
	public bool Toggle()
	{
		if (!Operable)
			return false;
		SetValue(!Value);
		return true;
	}

	internal override string Describe()
	{
		return Value ? "on" : "off";
	}
}

public class GUIBase_Slider : GUIBase_Control
{
	public delegate void ChangeValueDelegate(float value);

	ChangeValueDelegate m_Delegate;

	public float Value { get; private set; }

	public void RegisterDelegate(ChangeValueDelegate d)
	{
		m_Delegate = d;
	}

	public void SetValue(float value)
	{
		value = Mathf.Clamp01(value);
		if (value == Value)
			return;
		Value = value;
		if (m_Delegate != null)
			m_Delegate(value);
	}

	/// <summary>The player drags the slider to value (0..1); false if it cannot be used.</summary>
	public bool Slide(float value)
	{
		if (!Operable)
			return false;
		SetValue(value);
		return true;
	}

	internal override string Describe()
	{
		return Value.ToString("0.00", CultureInfo.InvariantCulture);
	}
}

public class GUIBase_Label : GUIBase_Control
{
	public string Text { get; private set; }

	public void SetNewText(string text)
	{
		Text = text;
	}

	internal override string Describe()
	{
		return Text ?? "";
	}
}

public class GUIBase_Button : GUIBase_Control
{
	public delegate void TouchDelegate();
	public delegate void ReleaseDelegate(bool inside);

	TouchDelegate m_Touch;
	ReleaseDelegate m_Release;

	public void RegisterTouchDelegate(TouchDelegate touch, ReleaseDelegate release)
	{
		m_Touch = touch;
		m_Release = release;
	}

	/// <summary>The player touches the button and lets go inside it (or not); false if it cannot be used.</summary>
	public bool Press(bool inside = true)
	{
		if (!Operable)
			return false;
		if (m_Touch != null)
			m_Touch();
		if (m_Release != null)
			m_Release(inside);
		return true;
	}

	internal override string Describe()
	{
		return "button";
	}
}

public static class GuiBaseUtils
{
	/// <summary>The control of type T on the layout's widget of that name.</summary>
	public static T GetControl<T>(GUIBase_Layout layout, string name, bool mustExist) where T : GUIBase_Control, new()
	{
		GUIBase_Widget widget = layout.GetWidget(name, mustExist);
		if (widget == null)
			return null;
		if (widget.Control == null)
		{
			widget.Control = new T { Widget = widget };
		}
		T control = widget.Control as T;
		if (control == null && mustExist)
			Debug.LogError("GuiBaseUtils: widget " + name + " holds a " + widget.Control.GetType().Name + ", not a " + typeof(T).Name);
		return control;
	}
}

/// <summary>A page of the GUI. Show runs OnViewShow then OnViewReset; Hide runs OnViewHide.</summary>
public class GuiScreen : MonoBehaviour
{
	readonly GUIBase_Layout m_Layout = new GUIBase_Layout();

	public GUIBase_Layout Layout
	{
		get { return m_Layout; }
	}

	public bool IsVisible { get; private set; }

	public void Show()
	{
		if (IsVisible)
			return;
		IsVisible = true;
		Layout.Show(true);
		OnViewShow();
		OnViewReset();
	}

	public void Hide()
	{
		if (!IsVisible)
			return;
		OnViewHide();
		Layout.Show(false);
		IsVisible = false;
	}

	protected virtual void OnViewShow() {}
	protected virtual void OnViewHide() {}
	protected virtual void OnViewReset() {}
	protected virtual void OnViewDestroy() {}

	protected void RegisterSwitchDelegate(string name, GUIBase_Switch.SwitchDelegate d)
	{
		GuiBaseUtils.GetControl<GUIBase_Switch>(Layout, name, true).RegisterDelegate(d);
	}

	protected void RegisterSliderDelegate(string name, GUIBase_Slider.ChangeValueDelegate d)
	{
		GuiBaseUtils.GetControl<GUIBase_Slider>(Layout, name, true).RegisterDelegate(d);
	}

	protected void RegisterButtonDelegate(string name, GUIBase_Button.TouchDelegate touch, GUIBase_Button.ReleaseDelegate release)
	{
		GuiBaseUtils.GetControl<GUIBase_Button>(Layout, name, true).RegisterTouchDelegate(touch, release);
	}

	void OnDestroy()
	{
		OnViewDestroy();
	}

	/// <summary>Draws each shown widget as "name: value" (a label without text: its name), "(disabled)" where it is.</summary>
	void OnGUI()
	{
		if (!IsVisible)
			return;
		foreach (GUIBase_Widget widget in Layout.Widgets)
		{
			if (!widget.Visible || widget.Control == null)
				continue;
			string value = widget.Control.Describe();
			GUILayout.Label(widget.name + (value.Length > 0 ? ": " + value : "") + (widget.Control.IsDisabled ? " (disabled)" : ""));
		}
	}
}
