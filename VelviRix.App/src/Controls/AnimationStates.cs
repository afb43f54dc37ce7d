/*
 * Declares enumerations for easing, globe phase, mood, ring stage and ring tone, each numbered
 * from zero in declaration order.
 */
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Media;
using VelviRix.Shared;

namespace VelviRix.App.Controls;

public enum Ease { Linear, Out, InOut, Back }
public enum GlobePhase { Off, Working, On }
public enum Mood { Idle, Working, Protected }

public enum RingStage { Row, Ring, Collapsed }

public enum RingTone { Neutral, Success, Failure }
