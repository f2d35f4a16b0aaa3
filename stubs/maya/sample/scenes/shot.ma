//Maya ASCII 2024 scene
//Name: shot.ma
requires maya "2024";
currentUnit -l centimeter -a degree -t film;
createNode transform -s -n "persp";
createNode camera -s -n "perspShape" -p "persp";
	setAttr ".renderable" yes;
createNode file -n "wood";
	setAttr ".fileTextureName" -type "string" "sourceimages/wood.png";
	setAttr ".colorSpace" -type "string" "sRGB";
createNode file -n "metal";
	setAttr ".fileTextureName" -type "string" "sourceimages/metal.png";
	setAttr ".colorSpace" -type "string" "sRGB";
createNode file -n "rust";
	setAttr ".fileTextureName" -type "string" "sourceimages/rust.png";
createNode file -n "smoke";
	setAttr ".fileTextureName" -type "string" "sourceimages/smoke/smoke.0001.png";
	setAttr ".useFrameExtension" yes;
select -ne :defaultRenderGlobals;
	setAttr ".animation" yes;
	setAttr ".endFrame" 24;
	setAttr ".imageFilePrefix" -type "string" "<Scene>/<RenderLayer>";
// End of shot.ma
