namespace AlneZa
{
	/// <summary>
	/// Les trois files de scan, dans l'ordre des onglets de l'écran de scan.
	/// </summary>
	public enum FileType { Ramasse, Relais, Livraison }
}
