/*
 * Lists the ways the transcription language can be chosen.
 */
namespace EvtaTec.Transcription.Models
{
public enum LanguageChoice
{
SetByUser,
DetectedAmongCallLanguages,
DetectedAmongAllLanguages,
FromOtherChannel,
FirstCallLanguage,
LeftToModel
}
}
